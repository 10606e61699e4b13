using SendDataAgent.Portal;
using System;

namespace SendDataAgent.Models
{
    public class AgentConfiguration
    {
        public string Name { get; set; }
        public int AgentPoolId { get; set; }

        /// <summary>
        /// Valida os tokens no portal e retorna a configuração do agente, ou null quando o portal os recusa
        /// </summary>
        public static AgentConfiguration GetAgentConfigurationFronEndpoint(string AgentToken, string CompanyToken)
        {
            try
            {
                return new EndPointOperations().Post<AgentConfiguration>("agents/validate", new { AgentToken, CompanyToken });
            }
            catch (Exception ex)
            {
                Serilog.Log.Logger.Error(ex, "Não foi possivel validar os tokens no portal");
                return null;
            }
        }
    }
}

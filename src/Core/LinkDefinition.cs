using System.Collections.Generic;

namespace ParameterExchange.Core
{
    /// <summary>What one export takes from the model; saved as a preset by LinkDefinitionStore.</summary>
    public sealed class LinkDefinition
    {
        public string Name { get; set; }
        public List<long> CategoryIds { get; set; } = new List<long>();
        /// <summary>Serialized ParameterKeys of the chosen columns.</summary>
        public List<string> ParameterKeys { get; set; } = new List<string>();
        public bool ActiveViewOnly { get; set; }
        public bool WriteBaseline { get; set; }
        /// <summary>Serialized key of the parameter rows are filtered on; null for no filter.</summary>
        public string FilterParameterKey { get; set; }
        public string FilterContains { get; set; }
    }
}

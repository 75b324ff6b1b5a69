/*
 * Serializable client settings: working directory, chosen code editor and an optional mode, with
 * JSON names taken from the DataMember attributes.
 */
using System.Runtime.Serialization;

namespace Almeto.Transporter.Models
{
    public class ClientConfiguration
    {
        [DataMember(Name = "workingDirectory")]
        public string WorkingDirectory { get; set; }

        [DataMember(Name = "codeEditor")]
        public CodeEditorId CodeEditor { get; set; }
        
        /// <summary>
        /// With EmitDefaultValue false, mode is left out of the output when it is null.
        /// </summary>
        [DataMember(Name = "mode", EmitDefaultValue = false)]
        public string Mode { get; set; }        
    }
}

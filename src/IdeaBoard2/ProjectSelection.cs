/*
 * Holds two serialized lists, of Folder entries and of strings, plus three selection strings kept
 * only in memory.
 */
using System.Collections.Generic;

namespace IdeaBoard2
{
    internal sealed class ProjectSelection
    {
        public List<Folder> Projets { get; set; } = new List<Folder>();
        public List<string> Ecartees { get; set; } = new List<string>();

        /// <summary>
        /// JsonIgnore keeps System.Text.Json from writing or reading these, so after
        /// deserialization they start null.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]public string ProjetChoisi { get; set; }
        [System.Text.Json.Serialization.JsonIgnore]public string SujetChoisi { get; set; }
        [System.Text.Json.Serialization.JsonIgnore]public string IdeeChoisie { get; set; }
    }
}

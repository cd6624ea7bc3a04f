using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace MIVONEX.Extensions.TextLayer
{
    /// <summary>
    /// Word alternative with character level informations (confidence, alternatives etc.)
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class CharLevelWordAlternative
    {
        /// <summary>
        /// Default CTor
        /// </summary>
        public CharLevelWordAlternative()
        {
            // Starts empty, so Text returns an empty string instead of failing.
            CharacterInfos = new List<OCRCharacterInfo>();
        }

        /// <summary>
        /// CTor
        /// </summary>
        /// <param name="charInfos"></param>
        public CharLevelWordAlternative(List<OCRCharacterInfo> charInfos) : this()
        {
            // Null and empty input are both rejected with ArgumentNullException, so an alternative
            // built this way has at least one character.
            if (charInfos == null || charInfos.Count == 0)
            {
                throw new ArgumentNullException("charInfos");
            }
            // The list is copied, but the OCRCharacterInfo objects are shared with the caller.
            CharacterInfos = new List<OCRCharacterInfo>(charInfos);
        }

        /// <summary>
        /// Character informations for word alternative
        /// </summary>
        [JsonProperty(PropertyName = "CI", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<OCRCharacterInfo> CharacterInfos { get; set; }
        

        /// <summary>
        /// Text value of the alternative
        /// </summary>
        public string Text
        {
            get
            {
                var sb = new StringBuilder(CharacterInfos.Count);
                foreach (var character in CharacterInfos)
                {
                    // Uses only each character's primary value. Character-level Alternatives are
                    // ignored.
                    sb.Append(character.Character.Value);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Is the alternative from a dictionary
        /// </summary>
        [JsonProperty(PropertyName = "d", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsWordFromDictionary { get; set; }

        #region object override
        /// <summary>
        /// ToString() override
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Text;
        }
        #endregion
    }
}

// Stand-in for TextMeshPro's dropdown (TMPro.TMP_Dropdown): its list of options and the index of
// the selected one.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public class TMP_Dropdown : MonoBehaviour
    {
        public int value { get; set; }

        public List<OptionData> options { get; set; } = new List<OptionData>();

        public void ClearOptions()
        {
            options.Clear();
            value = 0;
        }

        public void AddOptions(List<OptionData> list) => options.AddRange(list);

        /// <summary>Shows the selected option's text; the stand-in draws nothing.</summary>
        public void RefreshShownValue() { }

        public class OptionData
        {
            public string text;

            public OptionData(string text) => this.text = text;
        }
    }
}

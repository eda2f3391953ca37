/*
 * Serializes any object to a JSON string using Newtonsoft's JsonConvert with its default settings.
 */
using GameLogic.Interfaces;
using BradeVik.KillerQueenX.Utility;
using Newtonsoft.Json;
using UnityEngine;

namespace BradeVik.KillerQueenX.Utility
{
    public class SplunkFormatter : ISplunkMessageFormatter
    {
        public string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}

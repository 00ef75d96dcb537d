/*
 * Holds a team election record and the JSON codec that turns wire messages into text and back.
 */
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ZALDEDEX.ScoreRace.Core;
using Steamworks;
using System;
using UnityEngine;

namespace ZALDEDEX.ScoreRace
{
    sealed class TeamElection
    {
        public string Roster = "";
        public string Target = "";
    }
    /// <summary>
    /// Never writes or reads type names and fails past 32 nesting levels; Read throws when the JSON
    /// yields null, such as the literal null.
    /// </summary>
    static class Codec
    {
        private static readonly JsonSerializerSettings Options = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 32 };
        public static string Write(object value) { return JsonConvert.SerializeObject(value, Options); }
        public static T Read<T>(string json)
        {
            var value = JsonConvert.DeserializeObject<T>(json, Options);
            if (value == null) throw new ArgumentException("Null packet.");
            return value;
        }
    }
}

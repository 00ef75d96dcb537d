/*
 * Captures the writable instance fields of selected game components and of the StatsManager
 * dictionaries as a JSON tree, shares it through a Photon room property, and writes it back into
 * matching live objects. Publish builds and sends a snapshot, Receive stores one that arrived, and
 * Apply restores whichever is held in latest. Apply does nothing until one of the other two has
 * filled latest. References are saved as Key strings, so restoring depends on the same hierarchy,
 * sibling order and view IDs.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using ZALDEDEX.ScoreRace.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace ZALDEDEX.ScoreRace{
internal sealed class NativeTeamCheckpoint{
/// <summary>
/// latest is the snapshot Apply restores; encoded is its packed form, used to skip payloads already
/// held.
/// </summary>
JObject latest;byte[] encoded;
public void Clear(){latest=null;encoded=null;}
static bool Included(MonoBehaviour c){var t=c.GetType();return t.Assembly==typeof(Enemy).Assembly&&(t.Name.StartsWith("Enemy",StringComparison.Ordinal)||c is RoundDirector||c is ExtractionPoint||c is ChargingStation||c is ItemValuableBox||c is ValuableObject||c is NotValuableObject);}
/// <summary>
/// Builds a path from the component up to its PhotonView's object, or to the scene root when there
/// is none. Example: the second T on child Door, sibling index 2, under view 1001, gives
/// "1001/Door[2]/" plus T's full name plus ":1".
/// </summary>
static string Key(Component c){var view=c.GetComponent<PhotonView>()??c.GetComponentInParent<PhotonView>();string path="";
 for(var t=c.transform;t!=null&&(view==null||t!=view.transform);t=t.parent)path=t.name+"["+t.GetSiblingIndex()+"]/"+path;
 return (view!=null?view.ViewID.ToString():"scene")+"/"+path+c.GetType().FullName+":"+Array.IndexOf(c.GetComponents(c.GetType()),c);}
static IEnumerable<FieldInfo> Fields(Type type)=>type.GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Where(f=>!f.IsInitOnly&&!f.IsStatic&&f.Name!="MasterClient");
/// <summary>
/// A null result means the field is not saved, so unsupported types, nulls and destroyed Unity
/// objects are skipped.
/// </summary>
static JToken Read(FieldInfo f,object instance){var o=f.GetValue(instance);if(o==null)return null;var t=f.FieldType;
 if(t.IsPrimitive||t.IsEnum||t==typeof(string))return JToken.FromObject(o);
 if(o is Vector3 v)return new JArray(v.x,v.y,v.z);if(o is Quaternion q)return new JArray(q.x,q.y,q.z,q.w);
 if(o is Component co&&co!=null)return new JObject{["ref"]=Key(co)};
 if(o is GameObject go&&go!=null)return new JObject{["ref"]=Key(go.transform)};
 // Only lists whose element type is a Unity object are stored, as keys; null or destroyed entries
 // are dropped.
 if(o is IList l&&t.IsGenericType&&typeof(UnityEngine.Object).IsAssignableFrom(t.GetGenericArguments()[0])){var refs=new JArray();foreach(var x in l){if(x is Component cx&&cx!=null)refs.Add(Key(cx));else if(x is GameObject gx&&gx!=null)refs.Add(Key(gx.transform));}return new JObject{["refs"]=refs};}
 return null;}
public void Publish(){var world=new JObject();
 foreach(var c in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true).Where(Included)){var fields=new JObject();
  foreach(var f in Fields(c.GetType())){var value=Read(f,c);if(value!=null)fields[f.Name]=value;}
  world[Key(c)]=fields;}
 if(StatsManager.instance!=null){JObject statsValues=new JObject();foreach(var f in Fields(typeof(StatsManager)))if(f.GetValue(StatsManager.instance)is Dictionary<string,int> dictionary)statsValues[f.Name]=JObject.FromObject(dictionary);world["@stats"]=statsValues;}
 var data=CheckpointPayload.Pack(world.ToString(Formatting.None));
 var room=PhotonNetwork.CurrentRoom;
 var properties=new ExitGames.Client.Photon.Hashtable{{"sr-world",data}};
 // State is kept only when the property update is accepted.
 if(room.SetCustomProperties(properties)){latest=world;encoded=data;}
}
/// <summary>
/// An empty payload, or one matching the last encoded payload, is ignored, so the same data is not
/// parsed twice.
/// </summary>
public void Receive(byte[] data){if(data==null||data.Length==0||CheckpointPayload.Same(encoded,data))return;latest=JObject.Parse(CheckpointPayload.Unpack(data));encoded=data;}
public void Apply(){if(latest==null)return;
 if(StatsManager.instance!=null&&latest["@stats"]is JObject statsValues)
  foreach(var f in Fields(typeof(StatsManager)))
   if(f.GetValue(StatsManager.instance)is Dictionary<string,int> dictionary&&statsValues[f.Name]is JObject value){if(value.Count>32768)throw new InvalidOperationException("Invalid team statistics checkpoint.");var values=value.ToObject<Dictionary<string,int>>();dictionary.Clear();foreach(var item in values)dictionary[item.Key]=item.Value;}
 // Components whose keys are the same collapse to the first, giving one lookup for both targets
 // and references.
 var all=UnityEngine.Object.FindObjectsOfType<Component>(true).Where(c=>c!=null).GroupBy(Key).ToDictionary(g=>g.Key,g=>g.First());
 foreach(var c in all.Values.OfType<MonoBehaviour>().Where(Included)){if(!(latest[Key(c)]is JObject jfields))continue;
  foreach(var f in Fields(c.GetType())){if(!(jfields[f.Name]is JToken j))continue;var t=f.FieldType;
   if(t.IsPrimitive||t.IsEnum||t==typeof(string)){f.SetValue(c,j.ToObject(t));continue;}
   if(t==typeof(Vector3)&&j is JArray v&&v.Count==3){f.SetValue(c,new Vector3((float)v[0],(float)v[1],(float)v[2]));continue;}
   if(t==typeof(Quaternion)&&j is JArray rot&&rot.Count==4){f.SetValue(c,new Quaternion((float)rot[0],(float)rot[1],(float)rot[2],(float)rot[3]));continue;}
   // A reference whose key is missing, or whose type does not fit the field, leaves the field
   // unchanged.
   if(j is JObject o&&o["ref"]is JValue r&&all.TryGetValue((string)r,out Component found)){if(t==typeof(GameObject))f.SetValue(c,found.gameObject);else if(t.IsInstanceOfType(found))f.SetValue(c,found);continue;}
   // The list the field already holds is cleared and refilled; entries that are not found or have
   // the wrong type are dropped.
   if(j is JObject list&&list["refs"]is JArray refs&&f.GetValue(c)is IList results&&t.IsGenericType){var elementType=t.GetGenericArguments()[0];results.Clear();foreach(JToken x in refs)if(all.TryGetValue((string)x,out Component element)){var value=elementType==typeof(GameObject)?(object)element.gameObject:element;if(elementType.IsInstanceOfType(value))results.Add(value);}}
  }}
}}
}

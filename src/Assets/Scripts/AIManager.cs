/*
 * Keeps in memory the lists of condition types and action types that room and character AI rules
 * are built from. At Awake the lists are filled from cached text files, unless the active scene is
 * "LoadingScene". The Download methods fetch fresh XML for the current server language, save it to
 * those same cache files, and rebuild the lists. Each list is cleared, and ReadXML then hands the
 * text to a Parse method, which appends the entries. The manager also records which character or
 * room was picked as a source for copying actions.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PixelStarships;
using SmartLocalization;
using UnityEngine.SceneManagement;

namespace PixelStarships
{
public class AIManager : SingletonManager<AIManager>
{
protected AIManager()
{
}

/// <summary>
/// Only the character chosen as the copy source; CopyCharacterActions sets it and reads nothing
/// from it.
/// </summary>
public Character copiedCharacter;
public Room copiedRoom;
    // Condition & Action Types
public List<ConditionType> conditionTypeList = new List<ConditionType>();
public List<ActionType> actionTypeList = new List<ActionType>();

void Awake()
{
// In LoadingScene no list is loaded from the cache, so both lists stay empty until a load or
// download fills them.
if (SceneManager.GetActiveScene().name != "LoadingScene")
{
        LoadConditionTypes();
        LoadActionTypes();
}
}

public void DownloadConditionTypes(SimpleManager.DownloadDelegate del, Action failAction = null)
{
StartCoroutine(DownloadConditionTypes(Configuration.Instance.ServerUrl + "/RoomService/ListConditionTypes2?languageKey=" + LocalizationManager.Instance.CurrentServerLanguage, del, failAction));
}

IEnumerator DownloadConditionTypes(string url, SimpleManager.DownloadDelegate del, Action failAction = null)
{
var w = new WWW(url);
Debug.LogWarning(w.url);
yield return w;
if (!string.IsNullOrEmpty(w.error))
{
Debug.Log("Error .. " + w.error + "12345");
// On a network error the list and the cache are left untouched, and del is told with success set
// to false.
del(w.url, w.error, false, failAction);
}
else
{
    // The same file name is read back by LoadConditionTypes, so a successful download becomes the
    // next cached copy.
    SaveXml("ConditionTypes.txt", w.text);
    // ParseConditionTypes only appends, so without this Clear a second download would duplicate
    // every entry.
    conditionTypeList.Clear();
    ReadXML(w.url, del, w.text, "ConditionTypes", ParseConditionTypes, failAction);
}
}

/// <summary>
/// Deserializes a single ConditionType element and appends it, unlike ParseConditionTypes, which
/// reads a whole container.
/// </summary>
void ParseConditionType(string xml)
{
ConditionType tmp = PSObject.Deserialize<ConditionType>(xml);
Debug.Log(tmp.ToString() + conditionTypeList.Count);
conditionTypeList.Add(tmp);
}

void ParseConditionTypes(string xml)
{
ConditionTypeContainer tmp = ConditionTypeContainer.LoadFromText(xml);
foreach(var ct in tmp.conditionTypes)
{
Debug.Log(ct.ToString() + conditionTypeList.Count);
conditionTypeList.Add(ct);
}
}

public void DownloadActionTypes(SimpleManager.DownloadDelegate del, Action failAction = null)
{
StartCoroutine(DownloadActionTypes(Configuration.Instance.ServerUrl + "/RoomService/ListActionTypes2?languageKey=" + LocalizationManager.Instance.CurrentServerLanguage, del, failAction));
}

IEnumerator DownloadActionTypes(string url, SimpleManager.DownloadDelegate del, Action failAction = null)
{
var w = new WWW(url);
yield return w;
if (!string.IsNullOrEmpty(w.error))
{
Debug.Log("Error .. " + w.error + "12345");
del(w.url, w.error, false, failAction);
}
else
{
    SaveXml("ActionTypes.txt", w.text);
    actionTypeList.Clear();
    ReadXML(w.url, del, w.text, "ActionTypes", ParseActionTypes, failAction);
}
}

void ParseActionType(string xml)
{
ActionType tmp = PSObject.Deserialize<ActionType>(xml);
Debug.Log(tmp.ToString() + actionTypeList.Count);
actionTypeList.Add(tmp);
}

void ParseActionTypes(string xml)
    {
    ActionTypeContainer tmp = ActionTypeContainer.LoadFromText(xml);
    foreach (var ct in tmp.actionTypes)
    {
        Debug.Log(ct.ToString() + actionTypeList.Count);
        actionTypeList.Add(ct);
    }
}

public void LoadConditionTypes(SimpleManager.DownloadDelegate del = null)
{
conditionTypeList.Clear();
// The server URL is passed only as an identifier for del; the data itself comes from the cached
// file, and no fail action is given.
ReadXML(Configuration.Instance.ServerUrl + "/RoomService/ListConditionTypes2?languageKey=" + LocalizationManager.Instance.CurrentServerLanguage, del, LoadXML("ConditionTypes.txt"), "ConditionTypes", ParseConditionTypes, null);
}

public void LoadActionTypes(SimpleManager.DownloadDelegate del = null)
{
actionTypeList.Clear();
ReadXML(Configuration.Instance.ServerUrl + "/RoomService/ListActionTypes2?languageKey=" + LocalizationManager.Instance.CurrentServerLanguage, del, LoadXML("ActionTypes.txt"), "ActionTypes", ParseActionTypes, null);
}

public ActionType GetActionTypeByID(int actionTypeId)
{
// Linear scan over an array copy, returning the first matching ID, or null when nothing matches.
foreach(var at in actionTypeList.ToArray())
{
if (at.ActionTypeId == actionTypeId)
{
return at;
}
}
return null;
}

public ConditionType GetConditionTypeByID(int conditionTypeId)
{
foreach (var at in conditionTypeList.ToArray())
{
if (at.ConditionTypeId == conditionTypeId)
{
    return at;
    }
}
return null;
}

    public void CopyCharacterActions(Character characterToCopy)
    {
        copiedCharacter = characterToCopy;
    }

    public void CopyRoomActions(Room roomToCopy)
    {
        copiedRoom = roomToCopy;
    }
}
}

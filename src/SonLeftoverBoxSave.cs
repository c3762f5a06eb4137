/*
 * Holds the saved state of one leftover delivery box: its id, property id, departure minute and
 * order ids, with placement and note flags left at their defaults until set.
 */
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Scened;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Containers;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Taxation;
using Il2CppScheduleOne.UI;
using Il2CppSystem.Collections.Generic;
using MelonLoader;
using System;
using SystemNumerics = global::System.Numerics;
using Tomlet;
using Tomlet.Attributes;
using Tomlet.Exceptions;
using Tomlet.Models;
using TValue = Il2CppScheduleOne.ItemFramework.ItemInstance;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrateVo
{
    /// <summary>
    /// Placed defaults to false, with X, Y, Z and Yaw at zero. LargeLoad is nullable, so an unset
    /// value stays distinct from false. NoteRead is the flag OpenBox checks to skip the note.
    /// </summary>
    public sealed record SonLeftoverBoxSave(Guid Id, string PropertyId, long DepartureMinute, Guid[] Orders, bool Placed = false, float X = 0f, float Y = 0f, float Z = 0f, float Yaw = 0f, bool? LargeLoad = null, bool NoteRead = false);
}

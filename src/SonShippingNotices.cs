/*
 * Keeps per-property notices about blocked arrivals in two lists: a history persisted as JSON at
 * SonTransactions.NoticePath, and pending notices not yet acknowledged. Blocked asks
 * SonShippingNoticeRules whether to queue a notice, then posts it through the shipping contact;
 * the post's sent callback acknowledges it and saves. Arrived clears a property from both lists.
 * Loaded replaces state from disk and resets it on any read or validation error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BrateVo;

internal static class SonShippingNotices
{
    private static List<SonBlockedNotice> _notices = new();
    private static readonly List<SonBlockedNotice> Pending = new();
    internal static void Loaded()
    {
        _notices.Clear(); Pending.Clear();
        try {
            var p=SonTransactions.NoticePath; if(p==null || !File.Exists(p)) return;
            // Size is checked before reading so that a large file is never loaded whole.
            if(new FileInfo(p).Length>65536)
                throw new InvalidDataException(ModText.T("Oversized shipping notice history."));
            var n=JsonSerializer.Deserialize<List<SonBlockedNotice>>(File.ReadAllText(p));
            // Any null entry, blank or over-long property id, negative Window, unknown or None
            // reason, more than 128 entries, or a duplicate property id rejects the whole file,
            // leaving both lists empty.
            if(n==null || n.Count>128 || n.Any(n=>n==null || string.IsNullOrWhiteSpace(n.PropertyId) || n.PropertyId.Length>512 || n.Window<0 || !Enum.IsDefined(n.Reason) || n.Reason==SonArrivalBlockReason.None) || n.Select(n=>n.PropertyId).Distinct().Count()!=n.Count)
                throw new InvalidDataException(ModText.T("Invalid shipping notice history."));
            _notices=n;
        } catch (Exception exception) { BrateVoMod.Log.Warning("Shipping notice history was reset: "+exception.Message); }
    }
    internal static void Blocked(string property, SonArrivalBlockReason reason, long arrivalMinute)
    {
        if(!SonShippingNoticeRules.Queue(_notices,Pending,property,reason,arrivalMinute))return;
        // Single relies on Queue having left exactly one pending entry for this property.
        var notice=Pending.Single(n=>n.PropertyId==property);
        SonShippingContact.Say(SonShippingNoticeRules.Message(SonShipping.PropertyName(property),reason),
            () => { if(SonShippingNoticeRules.Acknowledge(_notices,Pending,notice))Persist(); },
            () => Pending.Contains(notice));
    }
    internal static bool Arrived(string property)
    { bool toast=SonShippingNoticeRules.Arrived(Pending,property); bool stored=SonShippingNoticeRules.Arrived(_notices,property);
        // Returns true when either list matched, but only a change to the stored history is
        // written to disk.
        if(stored)Persist();return toast|stored;}
    private static void Persist()
    {
        try { var path=SonTransactions.NoticePath; if(path==null)return;
        // Keeps the 128 entries with the highest Window, the same limit that Loaded accepts.
        _notices=_notices.OrderByDescending(n=>n.Window).Take(128).ToList();
        // Writes to a temporary file first and then replaces or moves it over the target, so a
        // failed write leaves the previous file in place.
        var temp=path+".tmp"; File.WriteAllText(temp,JsonSerializer.Serialize(_notices));
        if(File.Exists(path))File.Replace(temp,path,null); else File.Move(temp,path);
        }catch(Exception exception){BrateVoMod.Log.Warning("Shipping notice history could not be saved: "+exception.Message);}
    }
    internal static void Clear(){_notices.Clear();Pending.Clear();}
}

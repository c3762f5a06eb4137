/*
 * Measures each frame's work between Begin and End, the interval between consecutive Begin calls,
 * the longest Run section, and garbage collections during the frame. Only frames past the work or
 * interval threshold add to the counters and peaks. These are handed to the report callback at
 * most once per report interval, then cleared. The expected call order is Reset, then per frame
 * Begin, any number of Run calls, and End; End without a preceding Begin does nothing.
 */
using HarmonyLib;
using Il2CppFishNet.Managing;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Phone.App;
using Il2CppScheduleOne.Shipping;
using Il2CppScheduleOne.StationFramework;
using S1API.Entities;
using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace BrateVo
{
// Frame-health observer.
internal sealed class FrameTiming
{
	internal enum Section{Pour,Refinery,Blend,MarryJane,Crank,Progression,Phone,Shipping,Naming,Messages,Panel,Registration,Tents,DropBox,Maintenance}
	internal sealed record Report(long SlowUpdates,long LongFrameIntervals,
		double PeakWorkMilliseconds,double PeakFrameMilliseconds,
		Section PeakSection,double PeakSectionMilliseconds,int ManagedCollections);

	internal const double SlowWorkMilliseconds=8.0;
	internal const double SlowFrameMilliseconds=100.0;
	internal const double ReportIntervalMilliseconds=60_000.0;
	private readonly Action<Report> _report;
	private readonly Func<double> _milliseconds;
	private readonly Func<int> _collections;
	private double _lastStart=double.NaN,_start,_interval,_nextReport=double.NegativeInfinity,
		_workPeak,_framePeak,_sectionPeak,_currentSectionPeak;
	private Section _section,_currentSection;
	private long _slow,_long;
	private int _lastCollections,_pendingCollections;
	private bool _active;

	internal FrameTiming(Action<Report> report,Func<double>milliseconds=null,Func<int>collections=null)
	{
		_report=report;
		// The default clock converts Stopwatch ticks to milliseconds.
		_milliseconds=milliseconds??(()=>Stopwatch.GetTimestamp()*(1_000d/Stopwatch.Frequency));
		_collections=collections??(()=>GC.CollectionCount(0)+GC.CollectionCount(1)+GC.CollectionCount(2));
	}
	internal void Reset()
	{
		_active=false;_lastStart=double.NaN;_slow=_long=0;
		_workPeak=_framePeak=_sectionPeak=0;_pendingCollections=0;
		// Taking the current count as the baseline keeps collections from before Reset out of the
		// next frame's delta.
		_lastCollections=_collections();
	}
	internal void Begin(bool observeFrameInterval)
	{
		_start=_milliseconds();
		// Begin(false) clears the previous start, so the next observed frame reports a zero
		// interval instead of one spanning unobserved time.
		_interval=observeFrameInterval&&double.IsFinite(_lastStart)
			?Math.Max(0,_start-_lastStart):0;
		_lastStart=observeFrameInterval?_start:double.NaN;
		_currentSectionPeak=0;
		_active=true;
	}
	internal void Run(Section section,Action action)
	{
		double start=_milliseconds();
		try{action();}
		finally
		{
			double elapsed=Math.Max(0,_milliseconds()-start);
			// Only the single longest Run of the frame is kept, not the sum. The finally block
			// records it even when the action throws.
			if(elapsed>_currentSectionPeak){_currentSectionPeak=elapsed;_currentSection=section;}
		}
	}
	internal void End()
	{
		if(!_active)return;
		_active=false;
		double end=_milliseconds();
		double work=Math.Max(0,end-_start);
		int collections=_collections();
		int collectionDelta=Math.Max(0,collections-_lastCollections);_lastCollections=collections;
		if(work>=SlowWorkMilliseconds||_interval>=SlowFrameMilliseconds)
		{
			if(work>=SlowWorkMilliseconds)_slow++;
			if(_interval>=SlowFrameMilliseconds)_long++;
			_workPeak=Math.Max(_workPeak,work);
			_framePeak=Math.Max(_framePeak,_interval);
			// Collections are added only for slow frames, but the baseline advances every frame,
			// so collections during fast frames are dropped.
			_pendingCollections+=collectionDelta;
			if(_currentSectionPeak>_sectionPeak){_sectionPeak=_currentSectionPeak;_section=_currentSection;}
		}
		// _nextReport starts at negative infinity and Reset leaves it unchanged. The first slow
		// frame therefore reports at once, and later reports wait at least 60,000 ms after the
		// previous one.
		if((_slow==0&&_long==0)||end<_nextReport)return;
		var report=new Report(_slow,_long,_workPeak,_framePeak,_section,_sectionPeak,_pendingCollections);
		_slow=_long=0;
		_workPeak=_framePeak=_sectionPeak=0;_pendingCollections=0;
		_nextReport=end+ReportIntervalMilliseconds;
		// The counters are already cleared, so a throwing callback loses that report instead of
		// breaking the frame.
		try{_report(report);}catch{}
	}
}
}

/*
 * Holds item-ID rules for which stations need a player or a chemist. Also holds a generic planner
 * that simulates an exchange on a slot inventory: it removes the summed input costs, places each
 * output, and returns the resulting slot array. Any impossible step throws, so a caller gets
 * either a complete plan or an exception. The planner never writes to the inventory array passed
 * in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateVo
{
internal static class EmployeeAssignmentPolicy
{
	internal const string RejectionReason="This station requires a player.";
	internal const string ChemistReason="Only a chemist can work this station.";
	internal static bool IsChemistOnly(string itemId)=>itemId=="strainonator.filter";
	internal static bool IsPlayerOnly(string itemId)=>itemId=="strainonator.methmixer"
		||itemId=="strainonator.regeneonator"||itemId=="strainonator.cokeonator"||itemId=="strainonator.sporechamber";
}
internal static class ExchangePlanner
{
	internal static T[] Plan<T>(T[] inventory,bool[] removeLocked,bool[] addLocked,
		IEnumerable<(int Slot,int Quantity)> costs,IEnumerable<T> outputs,Func<T,int> quantity,
		Func<T,int> stackLimit,Func<T,int,T> copy,Func<T,T,bool> canStack,Func<int,T,bool> accepts) where T:class
	{
		if(inventory.Length!=removeLocked.Length||inventory.Length!=addLocked.Length)
			throw new ArgumentException(ModText.T("Slot state lengths differ."));
		var next=inventory.Select(i=>i==null?null:copy(i,quantity(i))).ToArray();
		var required=new Dictionary<int,int>();
		foreach(var cost in costs)
		{
			if(cost.Slot<0||cost.Slot>=next.Length||cost.Quantity<1)
				throw new InvalidOperationException(ModText.T("Invalid input slot or quantity."));
			// Costs naming the same slot are summed, so (2,3) and (2,4) require 7 from slot 2.
			// Checked arithmetic makes an overflowing sum throw OverflowException instead of
			// wrapping.
			required[cost.Slot]=checked(required.GetValueOrDefault(cost.Slot)+cost.Quantity);
		}
		foreach(var requirement in required)
		{
			var item=next[requirement.Key];
			if(removeLocked[requirement.Key]||item==null||quantity(item)<requirement.Value)
				throw new InvalidOperationException(ModText.T("An input item is missing or locked."));
			int left=quantity(item)-requirement.Value;
			// A slot drained to exactly zero becomes null, which lets the output passes below
			// treat it as a free slot.
			next[requirement.Key]=left==0?null:copy(item,left);
		}
		foreach(var output in outputs)
		{
			if(output==null||quantity(output)<=0||stackLimit(output)<1)
				throw new InvalidOperationException(ModText.T("Invalid output."));
			int left=quantity(output);
			// Partial stacks are filled before an empty slot is consumed.
			for(int pass=0;pass<2&&left>0;pass++)
				for(int slot=0;slot<next.Length&&left>0;slot++)
				{
					// Pass 0 visits only occupied slots and pass 1 only empty ones. With a stack
					// limit of 10, slot 0 holding 7 stackable items and an output of 5, pass 0
					// tops slot 0 up to 10 and leaves 2. Pass 1 then puts those 2 in the first
					// empty, unlocked slot that accepts the item.
					if(addLocked[slot]||!accepts(slot,output)||(next[slot]==null)!=(pass==1))continue;
					if(next[slot]!=null&&!canStack(next[slot],output))continue;
					int existing=next[slot]==null?0:quantity(next[slot]);
					// Math.Max keeps a slot already above the limit from yielding a negative
					// amount; such a slot gets 0 and is skipped.
					int amount=Math.Min(left,Math.Max(0,stackLimit(output)-existing));
					if(amount<=0)continue;
					next[slot]=copy(output,existing+amount);
					left-=amount;
				}
			// Outputs are placed in order, so one that cannot fit aborts the whole plan even after
			// earlier outputs were placed.
			if(left!=0)throw new InvalidOperationException(ModText.T("Not enough inventory space for the result."));
		}
		return next;
	}
}
}

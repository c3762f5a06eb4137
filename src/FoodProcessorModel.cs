/*
 * Drives the crank food processor model, either over a ReGeneAsset handed in or over one it loads
 * itself under a parent. The self-loading form gathers the processor nodes under its own holder
 * object and hides the parent's old finished-button controls and labels. It also owns the asset,
 * which Dispose then destroys. Both forms hide lettering, recess the finished button, and share
 * one static set of animation curves loaded once from the model file. Render is called repeatedly
 * to pose the hatch, drive the full animation when owned, show and tint the liquid, and re-hide
 * anything switched back on.
 */
using SharpGLTF.Schema2;
using SharpGLTF.Transforms;
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BrateVo
{
internal sealed class FoodProcessorModel:IDisposable
{
	internal const string File="Pseudo-Processor/Pseudo-Processor-Demonstration.glb";
	internal const float FinishedButtonInset=.004f;
	private static NodeCurveSamplers[]_curves,_hatch;
	private readonly ReGeneAsset _asset;
	private readonly bool _owned;
	private readonly Transform _part;
	private readonly GameObject[]_lettering;
	internal Transform Mouth=>_asset.Nodes["Input_Mixer"];
	private readonly GameObject[]_retiredControls=Array.Empty<GameObject>();
	private readonly Transform _finishedButton;private readonly Vector3 _finishedRest;
	internal FoodProcessorModel(ReGeneAsset asset)
	{
		_asset=asset;
		_lettering=RemoveLettering();
		_finishedButton=_asset.Nodes["PP_Mixer_Finished"];_finishedRest=_finishedButton.localPosition;
		SeatFinishedButton();
		Load();
	}
	internal FoodProcessorModel(Transform parent)
	{
		_asset=new ReGeneAsset(File,parent);_owned=true;
		try
		{
			_part=new GameObject("MarryJane_CrankProcessor").transform;_part.SetParent(parent,false);
			foreach(var node in _asset.Nodes.Values.ToArray())
			{
				if(!IsPart(node.name))continue;
				// Only nodes whose parent is not itself a part are moved, so a part hierarchy
				// moves as one piece with its children. Passing true keeps their world placement.
				if(node.parent==null||!IsPart(node.parent.name))node.SetParent(_part,true);
			}
			_asset.RetainPart(_part);
			_part.localPosition=new Vector3(.024f,0f,.01f);
			_lettering=RemoveLettering(parent);
			_retiredControls=parent.GetComponentsInChildren<Transform>(true)
				.Where(n=>n.name=="Finished button"||n.name=="Finished button bezel").Select(n=>n.gameObject).ToArray();
			foreach(var control in _retiredControls)control.SetActive(false);
			_finishedButton=_asset.Nodes["PP_Mixer_Finished"];_finishedRest=_finishedButton.localPosition;
			SeatFinishedButton();
			Load();
		}
		catch{Dispose();throw;}
	}
	/// <summary>
	/// For example, Input_Mixer and PP_Mixer_Hatch count as parts. PP_Mixer_Service,
	/// PP_Mixer_Stage_Label and any name without the prefix do not.
	/// </summary>
	internal static bool IsPart(string name)=>name=="Input_Mixer"||(name.StartsWith("PP_Mixer_",StringComparison.Ordinal)
		&&name!="PP_Mixer_Service"&&!name.StartsWith("PP_Mixer_Stage",StringComparison.Ordinal));
	private GameObject[]RemoveLettering(Transform parent=null)
	{
		var nodes=_asset.Nodes.Values.AsEnumerable();
		if(parent!=null)nodes=nodes.Concat(parent.GetComponentsInChildren<Transform>(true).ToArray().Where(n=>n.name=="Finished label"));
		var labels=nodes.Where(n=>n.name=="PP_Mixer_Label"||n.name=="PP_Mixer_Stage_Label"||n.name=="Finished label")
			.Select(n=>n.gameObject).Distinct().ToArray();
		foreach(var label in labels)label.SetActive(false);
		return labels;
	}
	private static void Load()
	{
		// The curves are static, so the file is parsed once and every instance samples the same
		// arrays. Exactly one hatch curve is required.
		if(_curves!=null)return;
		_curves=ReGeneAsset.Curves(ModelRoot.Load(ReGeneAsset.AssetPath(File))).Where(c=>IsPart(c.TargetNode.Name)).ToArray();
		_hatch=_curves.Where(c=>c.TargetNode.Name=="PP_Mixer_Hatch").ToArray();
		if(_hatch.Length!=1)throw new InvalidDataException("Crank processor hatch curve is unavailable.");
	}
	/// <summary>
	/// The inset is always applied to the rest position captured at construction, so repeated calls
	/// do not push the button further in.
	/// </summary>
	private void SeatFinishedButton()=>_finishedButton.localPosition=
		new Vector3(_finishedRest.x,_finishedRest.y,_finishedRest.z+FinishedButtonInset);
	internal void Render(float hatch,float cycleTime,bool processing,Color color)
	{
		if(_owned)_asset.SampleCurves(_curves,cycleTime);
		// Hatch maps onto curve time from 2 down to 1.5 seconds: hatch 0 samples at 2, hatch 1 at
		// 1.5, and values outside 0..1 are clamped.
		_asset.SampleCurves(_hatch,2f-Mathf.Clamp01(hatch)*.5f);
		// PP_Mixer_Finished is itself a part node that curve sampling can move, so the inset is
		// reapplied after sampling.
		SeatFinishedButton();
		_asset.Nodes["PP_Mixer_Liquid"].gameObject.SetActive(processing);
		// Only the liquid is tinted.
		_asset.TintNode("PP_Mixer_Liquid",color);
		foreach(var label in _lettering)if(label.activeSelf)label.SetActive(false);
		foreach(var control in _retiredControls)if(control.activeSelf)control.SetActive(false);
	}
	public void Dispose()
	{
		if(!_owned)return;
		// Only the holder object and asset created by the owning constructor are released; a
		// wrapped asset is left to its owner.
		if(_part!=null)UnityEngine.Object.Destroy(_part.gameObject);
		_asset.Dispose();
	}
}
}

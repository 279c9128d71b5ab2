/*
 * Reports whether a component's runtime type has an instance OnRenderImage method, caching each
 * type's answer after the first lookup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RiskOfRainUpscaling;

internal static class ImageEffects{

	private static readonly Dictionary<Type, bool> types=new();

	internal static bool Is(MonoBehaviour component){
		Type type=component.GetType();
		if(!types.TryGetValue(type, out bool isImageEffect))
			types[type]=isImageEffect=type.GetMethod("OnRenderImage", BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance) is not null;
		return isImageEffect;
	}
}

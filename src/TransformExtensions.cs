using UnityEngine;

/// <summary>
/// Collection of useful extension methods.
/// </summary>

static public class TransformExtensions
{
	static public void SetLayer (this Transform trans, int layer)
	{
		trans.gameObject.layer = layer;
		// Recurses into every child, so the whole hierarchy gets the layer.
		foreach (Transform t in trans) SetLayer(t, layer);
	}
    }

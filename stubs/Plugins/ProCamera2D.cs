// Stand-in for ProCamera2D (Com.LuisPedroFonseca.ProCamera2D): plain components. ProCamera2D keeps
// the list of camera targets the app adds and removes (the camera does not move); Instance is the
// active one in the scene. ProCamera2DPanAndZoom holds the pan delegates the app combines into.
// Host/test API: ProCamera2D.CameraTargets, ProCamera2DPanAndZoom.BeginPan()/EndPan()/IsPanning.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Com.LuisPedroFonseca.ProCamera2D
{
    public class CameraTarget
    {
        public Transform TargetTransform;
        public float TargetInfluenceH = 1f;
        public float TargetInfluenceV = 1f;
    }

    public class ProCamera2D : MonoBehaviour
    {
        static ProCamera2D instance;

        /// The camera in the scene (found again once the last one is destroyed).
        public static ProCamera2D Instance
        {
            get
            {
                if (instance == null) instance = FindObjectOfType<ProCamera2D>();
                return instance;
            }
        }

        public List<CameraTarget> CameraTargets = new List<CameraTarget>();

        void Awake() { if (instance == null) instance = this; }

        public CameraTarget AddCameraTarget(Transform targetTransform, float targetInfluenceH = 1f, float targetInfluenceV = 1f,
            float duration = 0f, Vector2 targetOffset = default(Vector2))
        {
            var target = new CameraTarget { TargetTransform = targetTransform, TargetInfluenceH = targetInfluenceH, TargetInfluenceV = targetInfluenceV };
            CameraTargets.Add(target);
            return target;
        }

        public void RemoveCameraTarget(Transform targetTransform, float duration = 0f)
        {
            CameraTargets.RemoveAll(t => t.TargetTransform == targetTransform);
        }

        public void RemoveAllCameraTargets(float duration = 0f) { CameraTargets.Clear(); }

        /// Host/test helper: whether the transform is one of the camera's targets.
        public bool HasCameraTarget(Transform targetTransform) { return CameraTargets.Exists(t => t.TargetTransform == targetTransform); }
    }

    public class ProCamera2DPanAndZoom : MonoBehaviour
    {
        [NonSerialized] public Action OnPanBegan;
        [NonSerialized] public Action OnPanEnd;
        public bool AllowPan = true;
        public bool AllowZoom = true;

        public bool IsPanning { get; private set; }

        /// Host/test API: a finger starts dragging the map.
        public void BeginPan()
        {
            if (!AllowPan || IsPanning) return;
            IsPanning = true;
            if (OnPanBegan != null) EngineHost.Guard(() => OnPanBegan());
        }

        /// Host/test API: the drag ends.
        public void EndPan()
        {
            if (!IsPanning) return;
            IsPanning = false;
            if (OnPanEnd != null) EngineHost.Guard(() => OnPanEnd());
        }
    }
}

// The camera that labels are projected through, cached until it is destroyed or a scene load invalidates it.
using UnityEngine;

namespace BetterPlayerDistance
{
    internal static class CameraCache
    {
        private static Camera _camera;

        /// <summary>The cached camera while it is alive, else the game's main camera, else Camera.main.</summary>
        public static Camera Current
        {
            get
            {
                if (_camera != null) return _camera;
                _camera = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
                if (_camera == null) _camera = Camera.main;
                return _camera;
            }
        }

        public static void Invalidate() => _camera = null;
    }
}

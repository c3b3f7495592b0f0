using UnityEngine;

namespace JJKCards.Maps
{
    // Map building reads MainCam.instance.cam. Where the scene has no MainCam
    // (or it has no camera), a hidden stand-in is provided for the duration of
    // the build and the previous instance is put back afterwards.
    internal static class MapBuildCamera
    {
        internal static T Run<T>(System.Func<T> build)
        {
            GameObject stub = null;
            // Captured before any swap so the finally block restores exactly this value, even
            // null.
            MainCam previous = MainCam.instance;
            try
            {
                // A MainCam without a camera is replaced too, since the build reads instance.cam.
                if (MainCam.instance == null || MainCam.instance.cam == null)
                {
                    // Hidden and never saved, and inactive so its own Awake/Start
                    // don't run.
                    stub = new GameObject("dalvovik-mapbuild-cam") { hideFlags = HideFlags.HideAndDontSave };
                    stub.SetActive(false);
                    var comp = stub.AddComponent<MainCam>();
                    comp.cam = stub.AddComponent<Camera>();
                    MainCam.instance = comp;
                }

                return build();
            }
            finally
            {
                if (stub != null)
                {
                    // Restored before destroying, so instance never points at a destroyed
                    // component. DestroyImmediate removes the stub now, not at frame end.
                    MainCam.instance = previous;
                    Object.DestroyImmediate(stub);
                }
            }
        }
    }
}

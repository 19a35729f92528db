/*
 * Decides whether the native UI may be shown: every state flag must line up, pixel error must be
 * at most half a pixel, and scale error at most 0.001.
 */
namespace TabsTeamfightTactics.Next
{
    internal static class NativeUiReadinessRules
    {
        internal static bool CanShow(bool initialized, bool placementPending, bool inPlacement, bool nativeVisible,
            bool showing, bool animating, double pixelError, double scaleError)
        {
            return initialized && !placementPending && inPlacement && nativeVisible && showing && !animating &&
                !double.IsNaN(pixelError) && pixelError <= .5 && !double.IsNaN(scaleError) && scaleError <= .001;
        }
    }
}

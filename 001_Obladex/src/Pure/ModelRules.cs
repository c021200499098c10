using System;

namespace Obladex.Pure
{
    // What one model material means, from what Unity reports about it.
    internal static class ModelRules
    {
        // The placeholder shader a material gets when its shader fails to load.
        internal const string ErrorShader = "Hidden/InternalErrorShader";

        // A mock the framework substitutes at runtime; drawing with it directly is pink.
        internal const string MockPrefix = "JVLmock_";

        // The first reason a material draws wrong, or null when there is no reason to say.
        internal static string Material(String where, String material, String shader, bool supported)
        {
            if (material == null) return null;
            String head = where + ": material '" + material + "' ";
            if (shader == null) return head + "has no shader and will draw pink (is its shader in another asset bundle that is not loaded?)";
            if (shader == ErrorShader) return head + "will draw pink: its shader was not found when the bundle loaded (put the shader in the same bundle, or load the bundle that holds it first)";
            if (shader.StartsWith(MockPrefix, StringComparison.Ordinal)) return head + "uses the placeholder shader '" + shader + "' (note: it only draws right when a framework replaces it; Obladex does not)";
            if (!supported) return head + "will draw pink: shader '" + shader + "' cannot run on this graphics card or graphics API (was it built for another platform or render pipeline?)";
            return null;
        }

        // A build piece or item whose root prefab has no network view: it is never saved with the
        // world and never shown to other players. Null for anything else.
        internal static String Network(String prefab, bool piece, bool item, bool zNetView)
        {
            if (!piece && !item) return null;
            if (zNetView) return null;
            return prefab + ": " + (piece ? "build piece" : "item") + " has no ZNetView, so it is not saved with the world and other players do not see it (add a ZNetView to the prefab root)";
        }
    }
}

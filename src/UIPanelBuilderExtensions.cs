/*
 * Reads UIPanelBuilder's private _container and _assets fields by reflection on every call; a
 * value of another type comes back as null.
 */
using HarmonyLib;
using UI.Builder;
using UnityEngine;

public static class UIPanelBuilderExtensions
{
    public static RectTransform Container(this UIPanelBuilder builder)
        => AccessTools.Field(typeof(UIPanelBuilder), "_container").GetValue(builder) as RectTransform;

    public static UIBuilderAssets Assets(this UIPanelBuilder builder)
        => AccessTools.Field(typeof(UIPanelBuilder), "_assets").GetValue(builder) as UIBuilderAssets;
}

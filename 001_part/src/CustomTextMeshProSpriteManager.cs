/*
 * Registers runtime sprites with TextMesh Pro so that text can show them inline. Each sprite
 * becomes its own sprite asset, gets a private-use code point and is added as a fallback of the
 * default sprite asset. GetUnicodeStringForName returns the character to insert into a string, and
 * Dispose empties the default asset's whole fallback list.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class CustomTextMeshProSpriteManager : IDisposable
{
    /// <summary>
    /// Code points are handed out downward from U+10FFEF, one per AddSprite call, inside the
    /// supplementary private use range.
    /// </summary>
    private int unicodeCounter = 0x10FFEF;
    private Dictionary<string, int> nameLookup = new Dictionary<string, int>();

    public void Dispose()
    {
        TMP_Settings.defaultSpriteAsset.fallbackSpriteAssets.Clear();
    }

    public void AddSprite(Sprite sprite, string name)
    {
        if (name == null)
        {
            return;
        }
        
        TMP_SpriteAsset spriteAsset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
        List<TMP_Sprite> sprites = new List<TMP_Sprite>();


        spriteAsset.name = name;
        spriteAsset.hashCode = TMP_TextUtilities.GetSimpleHashCode(spriteAsset.name);
        spriteAsset.spriteSheet = sprite.texture;

        TMP_Sprite spriteInfo = new TMP_Sprite();

        // Populate Sprite Info
        spriteInfo.width = sprite.rect.width;
        spriteInfo.height = sprite.rect.height;
        spriteInfo.x = sprite.rect.x;
        spriteInfo.y = sprite.rect.y;
        spriteInfo.scale = 1.8f;
        spriteInfo.sprite = sprite;

        spriteInfo.name = spriteAsset.name;
        spriteInfo.pivot = new Vector2(sprite.pivot.x / sprite.rect.width, sprite.pivot.y / sprite.rect.height);
        spriteInfo.xAdvance = sprite.rect.width;
        spriteInfo.xOffset = 0;
        spriteInfo.yOffset = sprite.rect.height - sprite.pivot.y * 0.7f;
        spriteInfo.unicode = unicodeCounter;
        // Adding the same name again maps it to the new code point, and the earlier asset stays
        // registered.
        nameLookup[name] = unicodeCounter;
        sprites.Add(spriteInfo);

        spriteInfo.hashCode = TMP_TextUtilities.GetSimpleHashCode(spriteAsset.name);

        // Each asset gets its own copy of the default material, with the sprite's texture bound to
        // it.
        spriteAsset.material = UnityEngine.Object.Instantiate(TMP_Settings.defaultSpriteAsset.material);
        spriteAsset.material.SetTexture("_MainTex", sprite.texture);

        spriteAsset.spriteInfoList = sprites;
        unicodeCounter--;

        spriteAsset.UpdateLookupTables();

        // Refresh fallback sprite asset lookup tables
        TMP_Settings.defaultSpriteAsset.fallbackSpriteAssets.Add(spriteAsset);
        TMP_Settings.defaultSpriteAsset.UpdateLookupTables();
    }

    public string GetUnicodeStringForName(string name)
    {
        if (nameLookup.TryGetValue(name, out var characterCode))
        {
            // Code points above U+FFFF become a two-char surrogate pair; an unknown name gives an
            // empty string.
            return char.ConvertFromUtf32(characterCode);
        }

        return "";
    }
}

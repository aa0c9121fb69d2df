/*
 * Serializable container holding world data, a player position, a time value, several strings,
 * size zones, a string-to-int dictionary and key issues for a preview.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VariantWeaver.Core;

namespace VariantWeaver;

[Serializable]
public class PreviewSeed
{
    public WorldData? world;
    public Vec playerPosition;
    public double now;
    public string graph = "";
    public string player = "";
    public List<PlayerSizeZoneState> playerSizeZones = [];
    public string source = "";
    public Dictionary<string, int> alive = new();
    public List<KeyIssue> keys = new();
}

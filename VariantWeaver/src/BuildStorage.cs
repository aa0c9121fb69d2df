/*
 * Serializable data shapes with no logic: a saved building piece, a recovery archive that groups
 * pieces with world, game and summary data, and an indexed chunk of string data.
 */
namespace VariantWeaver;
using System.Collections.Generic;
using System.IO.Compression;
using Newtonsoft.Json;
using VariantWeaver.Core;

[System.Serializable]
internal sealed class SavedBuildPiece{
    public long user;
    public uint id;
    public int prefab;
    public long creator;
    public Vec position;
    /// <summary>
    /// Newtonsoft.Json writes byte arrays as base64 strings.
    /// </summary>
    public byte[] data;
    public bool removed;
    public string hash="";
}
[System.Serializable]
internal sealed class BuildRecoveryArchive{
    public int schema=1;
    public string world="";
    public string game="";
    public BuildRecoverySummary summary=new();
    public List<SavedBuildPiece> pieces=new();
}
[System.Serializable]
internal sealed class Chunk{
    /// <summary>
    /// Index and count place this part among the chunks that share the same id.
    /// </summary>
    public int index;
    public int count;
    public string id="";
    public string data="";
}

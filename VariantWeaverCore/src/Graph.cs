/*
 * Serializable graph of nodes with parameters, sections and references, plus a revision number and
 * a published flag.
 */
namespace VariantWeaver.Core;
[System.Serializable] public class Graph
{
  public string id = Id.New(), name = "New graph", trigger = "Interact", entry = "";
  public System.Collections.Generic.List<Node> nodes = new(); public System.Collections.Generic.List<GraphParameter> parameters=new();
  public System.Collections.Generic.List<GraphSection> sections=new(); public System.Collections.Generic.List<GraphReference> references=new();
  /// <summary>
  /// Linear search that returns the first node with that id, or null if none matches.
  /// </summary>
  public Node Find(string node) => nodes.Find(n => n.id == node);
  public int revision; public bool published;
}

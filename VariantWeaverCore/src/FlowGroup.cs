/*
 * Holds a root run and its pending replies, each a run path, a choice and a ready time.
 */
namespace VariantWeaver.Core;
internal sealed class FlowReply { public Run path; public Choice choice; public double ready; }
internal sealed class FlowGroup { public Run root; public readonly System.Collections.Generic.List<FlowReply> replies=new(); public bool open, shown; public int steps, page; }

/*
 * Declares typed inputs for reusable graph blocks, checks them and every {param:name} placeholder
 * in a block's nodes, and turns a block plus call arguments into a standalone graph. Instantiate
 * runs Validate first, passes each argument or default through Normalize, which makes numbers and
 * booleans canonical, then has ExpandNode copy each node and rewrite its strings through Expand.
 * ReviewCalls checks the call nodes of an owner graph against the called blocks' input lists and
 * the ids from GraphReferences.Targets, caching definitions and id sets for the length of one
 * call. PackageDependencies and RemapContent walk the same reference-kind inputs to list and
 * rewrite resource ids, and RemapSections re-keys diagram sections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace VariantWeaver.Core;

/// <summary>Declares a graph block's inputs and expands reusable blocks into concrete graphs.</summary>
public static class GraphParameters
{
    /// <summary>The supported parameter kinds.</summary>
    public static readonly string[] Kinds = { "Text", "Number", "Boolean", "Item", "Npc", "Zone", "Spawner", "Chest", "Kit", "Warp", "Graph", "Audio", "Camera", "Costume", "PropHunt", "Event" };

    /// <summary>The largest number of inputs one block accepts.</summary>
    public const int MaximumParameters = 16;
    /// <summary>
    /// Names are one letter followed by up to 31 letters, digits or underscores, so 1 to 32
    /// characters: "param_1" matches, "1param" and "my-param" do not.
    /// </summary>
    private static readonly Regex NamePattern = new("^[A-Za-z][A-Za-z0-9_]{0,31}$");
    /// <summary>
    /// Only well-formed placeholders match; "{param:9x}" is left alone by Replace, which is how
    /// Validate and Expand detect a malformed one by a leftover "{param:".
    /// </summary>
    private static readonly Regex Tokens = new(@"\{param:([A-Za-z][A-Za-z0-9_]{0,31})\}");
    /// <summary>
    /// Strings and ExpandNode both read this set, so a string field of Node not named here is
    /// neither checked for placeholders nor expanded.
    /// </summary>
    private static readonly FieldInfo[] TextFields = typeof(Node).GetFields().Where(field => field.FieldType == typeof(string) && new[] { "text", "key", "reference", "objectiveItem", "destination", "optionGroup", "optionQuestKey", "optionRewardKit", "optionLockedText", "dialogueColor", "dialogueAudio", "dialogueSpokenText" }.Contains(field.Name)).ToArray();

    /// <summary>Indicates whether a parameter kind identifies a world resource.</summary>
    public static bool ReferenceKind(string kind) => Kinds.Contains(kind) && kind is not "Text" and not "Number" and not "Boolean" and not "Item";

    /// <summary>Checks whether a property has exactly one block-argument placeholder.</summary>
    public static bool IsToken(string? text) => text is not null && Tokens.Match(text)?.Success == true && Tokens.Match(text)!.Value == text;

    /// <summary>Checks whether a parameter reference may safely stand in its position.</summary>
    public static bool DeclaredToken(Graph graph, string? text, string kind)
    {
        // IsToken requires the whole string to be one placeholder, so "{param:boss}" passes but
        // "Hi {param:boss}" does not.
        if (!IsToken(text)) return false;
        var name = Tokens.Match(text!).Groups[1].Value;
        // A null parameter list gives false, and the kind must match exactly.
        return graph.parameters?.Any(parameter => parameter is not null && parameter.name == name && parameter.kind == kind) == true;
    }

    /// <summary>Returns validation messages for a block's inputs and every parameter placeholder.</summary>
    public static List<string> Validate(Graph graph)
    {
        var result = new List<string>();
        // Holds only parameters that passed the checks below, so a placeholder naming a rejected
        // parameter is also reported as unknown.
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Stops early, since the node checks below call Find on the parameter list without a null
        // check.
        if (graph.parameters is null || graph.parameters.Count > MaximumParameters)
        {
            result.Add("A graph can have up to 16 named parameters.");
            return result;
        }

        foreach (var parameter in graph.parameters)
        {
            // One message covers null entries, bad or duplicate names and unknown kinds; such a
            // parameter skips the default check.
            if (parameter is null || parameter.name is null || !NamePattern.IsMatch(parameter.name) || !names.Add(parameter.name) || !Kinds.Contains(parameter.kind)) { result.Add("Use unique parameter names with letters, numbers and underscores."); continue; }
            // Defaults may be empty here even for required parameters; Instantiate enforces
            // required values once arguments are known.
            try { Normalize(parameter, parameter.defaultValue, true); }
            catch (InvalidOperationException exception) { result.Add(exception.Message); }
        }

        if (graph.nodes is null) return result;
        // OfType skips null entries in the node list.
        foreach (var node in graph.nodes.OfType<Node>())
        {
            // Bindings are capped at ten, the combined length of NumberFields and BooleanFields,
            // since each field may be bound once; a node failing here skips all of its later
            // checks.
            if (node.callArguments is null || node.callArguments.Count > MaximumParameters || node.parameterBindings is null || node.parameterBindings.Count > NumberFields.Length + BooleanFields.Length) { result.Add(node.id + ": Too many block arguments or bindings."); continue; }
            var arguments = new HashSet<string>();
            foreach (var argument in node.callArguments)
            {
                // Argument values are capped at 4000 characters, the same limit Expand and
                // Normalize apply.
                if (argument is null || argument.name is null || !NamePattern.IsMatch(argument.name) || !arguments.Add(argument.name) || argument.value is null || argument.value.Length > 4000) { result.Add(node.id + ": Use unique, valid block arguments."); continue; }
                // An argument may forward this graph's own parameters, so its placeholders are
                // checked like any other string.
                AddStringIssues(argument.value, node.id);
            }
            var bound = new HashSet<string>();
            foreach (var binding in node.parameterBindings)
            {
                var parameter = graph.parameters.Find(value => value?.name == binding?.parameter);
                // The bound field decides the required kind: a binding on "timerSeconds" needs a
                // Number parameter, one on "append" a Boolean; any other field, or a null binding,
                // gives "" and is rejected.
                var expected = NumberFields.Contains(binding?.field) ? "Number" : BooleanFields.Contains(binding?.field) ? "Boolean" : "";
                // bound.Add rejects a second binding to the same field on one node.
                if (binding is null || expected == "" || parameter?.kind != expected || !bound.Add(binding.field!)) result.Add(node.id + ": Choose a matching numeric or checkbox parameter.");
            }
            foreach (var value in Strings(node)) AddStringIssues(value, node.id);
            // A reference-like field may hold a placeholder only when the whole value is one
            // declared parameter of the matching kind; kind "" means no kind rule applies.
            AddReferenceIssue(node.reference, ReferenceType(node), node.id);
            // destination is treated as a Warp only on GiveQuest nodes.
            AddReferenceIssue(node.destination, node.kind == "GiveQuest" ? "Warp" : "", node.id);
            AddReferenceIssue(node.objectiveItem, "Item", node.id);
            AddReferenceIssue(node.optionRewardKit, "Kit", node.id);
            AddReferenceIssue(node.dialogueAudio, "Audio", node.id);
            if (node.kind == "Trade") AddReferenceIssue(node.key, "Item", node.id);
            foreach (var objective in node.questObjectives ?? new List<QuestObjective>()) if (objective is not null)
            {
                // Encounter objectives point at a Spawner; other objective kinds map to "" and
                // skip the kind check.
                AddReferenceIssue(objective.reference, objective.kind == "Item" ? "Item" : objective.kind == "Npc" ? "Npc" : objective.kind == "Encounter" ? "Spawner" : "", node.id);
            }
            foreach (var requirement in node.optionRequirements ?? new List<DialogueRequirement>()) if (requirement is not null)
            {
                // A non-item requirement key may only forward a Text parameter.
                AddReferenceIssue(requirement.key, requirement.kind == "Item" ? "Item" : "Text", node.id);
            }

            // These local functions capture names, result and graph from Validate.
            void AddStringIssues(string? value, string? nodeId)
            {
                if (value is null || !value.Contains("{param:")) return;
                // Each well-formed placeholder is replaced with "" while unknown names are
                // reported; anything still holding "{param:" is malformed. "Hi {param:who}" with
                // who declared becomes "Hi " and adds nothing; "{param:9}" stays unchanged and is
                // flagged.
                if (Tokens.Replace(value, match => { if (!names.Contains(match.Groups[1].Value)) result.Add(nodeId + ": Unknown parameter " + match.Groups[1].Value + "."); return ""; }).Contains("{param:")) result.Add(nodeId + ": Invalid parameter placeholder.");
            }
            void AddReferenceIssue(string? value, string kind, string? nodeId) { if (kind != "" && value?.Contains("{param:") == true && !DeclaredToken(graph, value, kind)) result.Add(nodeId + ": Use a " + kind + " parameter for this reference."); }
        }

        // An empty list means the block is valid.
        return result;
    }

    /// <summary>Creates a validated concrete graph from a reusable block instance.</summary>
    public static Graph Instantiate(Graph template, IEnumerable<GraphArgument>? arguments = null, WorldData? world = null)
    {
        var issues = Validate(template);
        // Only the first validation message is thrown.
        if (issues.Count > 0) throw new InvalidOperationException(issues[0]);
        var supplied = (arguments ?? Array.Empty<GraphArgument>()).ToArray();
        // Each argument must be non-null, uniquely named and match a template parameter;
        // template.parameters is non-null here because Validate passed.
        if (supplied.Length > MaximumParameters || supplied.Any(argument => argument is null) || supplied.Select(argument => argument.name).Distinct().Count() != supplied.Length || supplied.Any(argument => !template.parameters.Any(parameter => parameter.name == argument.name))) throw new InvalidOperationException("A block received an unknown or duplicate argument.");
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var parameter in template.parameters)
        {
            // A supplied null value falls back to the default just as a missing argument does.
            var value = supplied.FirstOrDefault(argument => argument.name == parameter.name)?.value ?? parameter.defaultValue;
            // Required parameters must end up non-empty, optional ones may stay "". Values come
            // back canonical, e.g. Number "1e3" becomes "1000" and Boolean "True" becomes "true",
            // which ExpandNode parses later.
            value = Normalize(parameter, value, !parameter.required);
            // Only when a world is given must a non-empty reference-kind value be an id from
            // GraphReferences.Targets for that kind; Item values are not checked here.
            if (world != null && value != "" && ReferenceKind(parameter.kind) && !GraphReferences.Targets(world, parameter.kind).Any(target => target.id == value)) throw new InvalidOperationException(parameter.name + ": The selected " + parameter.kind + " is unavailable.");
            values.Add(parameter.name, value);
        }

        var result = new Graph();
        // The reflection copy shares every reference-typed field with the template, so the lines
        // below replace the collections that would otherwise be shared.
        foreach (var field in typeof(Graph).GetFields()) field.SetValue(result, field.GetValue(template));
        // New parameter objects whose defaults hold the resolved values rather than the template's
        // defaults.
        result.parameters = template.parameters.Select(parameter => new GraphParameter { name = parameter.name, kind = parameter.kind, required = parameter.required, defaultValue = values[parameter.name] }).ToList();
        result.sections = GraphSections.Copy(template.sections);
        // template.references may be null; the copy then gets an empty list.
        result.references = new List<GraphReference>(template.references ?? new());
        result.nodes = template.nodes.Select(node => ExpandNode(node, values)).ToList();
        // Node rules run on the expanded graph, not the template, so they see the substituted
        // values.
        issues = Nodes.Validate(result);
        if (issues.Count > 0) throw new InvalidOperationException("Block values: " + issues[0]);
        return result;
    }

    private static Node ExpandNode(Node original, IReadOnlyDictionary<string, string> values)
    {
        var copy = new Node();
        // Shallow copy first; the steps below overwrite what must be expanded or unshared.
        foreach (var field in typeof(Node).GetFields()) field.SetValue(copy, field.GetValue(original));
        // Expand throws on an unknown name or a leftover placeholder, which aborts the whole
        // instantiation.
        foreach (var field in TextFields) field.SetValue(copy, Expand((string?)field.GetValue(original), values));
        // Fresh link lists keep edits to the concrete node from reaching the template.
        copy.nextLinks = new List<string>(original.nextLinks);
        copy.falseLinks = new List<string>(original.falseLinks);
        // Choices are rebuilt field by field, so a Choice field not listed here is not carried
        // into the copy.
        copy.choices = original.choices.Select(choice => new Choice { text = Expand(choice.text, values), target = choice.target, delay = choice.delay, group = Expand(choice.group, values), showLocked = choice.showLocked, requirements = choice.requirements.Select(value => value.Copy()).ToList() }).ToList();
        // Keys are expanded on the requirement copies made just above, leaving the template's
        // objects untouched.
        foreach (var choice in copy.choices)
            foreach (var requirement in choice.requirements) requirement.key = Expand(requirement.key, values);
        // Copy() gives the concrete node its own requirement objects before their keys are
        // rewritten.
        copy.optionRequirements = original.optionRequirements.Select(value => value.Copy()).ToList();
        foreach (var requirement in copy.optionRequirements) requirement.key = Expand(requirement.key, values);
        // Objectives are cloned for the same reason before reference and label are expanded.
        copy.questObjectives = original.questObjectives.Select(value => value.Copy()).ToList();
        foreach (var objective in copy.questObjectives) { objective.reference = Expand(objective.reference, values); objective.label = Expand(objective.label, values); }
        // Call arguments are expanded with this block's values, so a nested call receives the
        // concrete value instead of the outer placeholder.
        copy.callArguments = original.callArguments.Select(argument => new GraphArgument { name = argument.name, value = Expand(argument.value, values) }).ToList();
        // Bindings run after the shallow copy so they overwrite the copied field values.
        foreach (var binding in original.parameterBindings)
        {
            // Validate limited binding.field to NumberFields or BooleanFields and required
            // binding.parameter to name a declared parameter, so values holds that key.
            var field = typeof(Node).GetField(binding.field!)!;
            var value = values[binding.parameter!];
            // An optional parameter left empty cannot fill a typed field.
            if (value == "") throw new InvalidOperationException(binding.parameter + ": A bound value cannot be empty.");
            object converted;
            if (field.FieldType == typeof(bool)) converted = bool.Parse(value);
            else
            {
                // The value is already an invariant string from Normalize.
                var number = double.Parse(value, CultureInfo.InvariantCulture);
                // For int fields the number must be whole: "4" sets 4, "3.5" throws, so
                // Convert.ChangeType never has to round.
                if (field.FieldType == typeof(int) && number != Math.Floor(number)) throw new InvalidOperationException(binding.parameter + ": Use a whole number for the item count.");
                converted = Convert.ChangeType(number, field.FieldType, CultureInfo.InvariantCulture);
            }
            field.SetValue(copy, converted);
        }
        // Cleared because the bound values now sit in the fields themselves.
        copy.parameterBindings = new();
        return copy;
    }

    /// <summary>Replaces block-argument placeholders, rejecting an unknown value or nested parameter.</summary>
    public static string? Expand(string? text, IReadOnlyDictionary<string, string> values)
    {
        // Null and text without "{param:" are returned unchanged.
        if (text is null || !text.Contains("{param:")) return text;
        var result = Tokens.Replace(text, match => values.TryGetValue(match.Groups[1].Value, out var value) ? value : throw new InvalidOperationException("Missing parameter " + match.Groups[1].Value + "."));
        // Catches malformed placeholders left untouched and text that forms a placeholder only
        // after substitution: "{param:a}param:b}" with a = "{" becomes "{param:b}" and throws.
        if (result.Contains("{param:") || result.Length > 4000) throw new InvalidOperationException("Block parameters cannot contain other parameters or oversized text.");
        return result;
    }

    private static string Normalize(GraphParameter parameter, string? value, bool allowEmpty)
    {
        // A value may not carry "{param:" itself, so substitution cannot bring in a new
        // placeholder on its own.
        if (value is null || value.Length > 4000 || value.Contains("{param:") || value.Any(character => character == '\0')) throw new InvalidOperationException(parameter.name + ": Use a plain, bounded parameter value.");
        if (value == "") { if (!allowEmpty) throw new InvalidOperationException(parameter.name + ": This block needs a value."); return ""; }
        if (parameter.kind == "Number")
        {
            // Accepts invariant float syntax such as "1e3" or "-2.5" and rejects NaN, infinities
            // and magnitudes above 1,000,000.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || double.IsNaN(number) || double.IsInfinity(number) || Math.Abs(number) > 1_000_000) throw new InvalidOperationException(parameter.name + ": Use a number from -1000000 to 1000000.");
            // Rewrites to invariant form: "1e3" gives "1000", "-0.50" gives "-0.5".
            return number.ToString(CultureInfo.InvariantCulture);
        }

        if (parameter.kind == "Boolean")
        {
            // bool.TryParse ignores case and surrounding white space, so " TRUE " passes and is
            // stored as "true".
            if (!bool.TryParse(value, out var checkedness)) throw new InvalidOperationException(parameter.name + ": Use true or false.");
            return checkedness ? "true" : "false";
        }

        // Every kind other than Text, Item included, is treated as an id: at most 128 characters,
        // no white space or control characters.
        if (parameter.kind != "Text" && (value.Length > 128 || value.Any(char.IsWhiteSpace) || value.Any(char.IsControl))) throw new InvalidOperationException(parameter.name + ": Choose a valid item or content reference.");
        return value;
    }

    /// <summary>Numeric node properties that a block parameter may be bound to.</summary>
    public static readonly string[] NumberFields = { "number", "objectiveCount", "timerSeconds", "textSpeed", "dialogueNarratorSpeed" };
    /// <summary>
    /// With NumberFields this decides the kind a binding needs and caps the bindings per node.
    /// </summary>
    public static readonly string[] BooleanFields = { "global", "append", "waitForAudio", "optionShowLocked", "dialogueNarrator" };

    /// <summary>
    /// Walks the same string positions that ExpandNode rewrites; a position added to only one of
    /// them would either escape validation or keep its raw placeholder.
    /// </summary>
    private static IEnumerable<string> Strings(Node node)
    {
        // Null entries may be yielded; AddStringIssues ignores them.
        foreach (var field in TextFields) yield return (string?)field.GetValue(node);
        foreach (var choice in node.choices ?? new())
        {
            yield return choice?.text;
            yield return choice?.group;
            foreach (var requirement in choice?.requirements ?? new()) yield return requirement?.key;
        }

        foreach (var requirement in node.optionRequirements ?? new()) yield return requirement?.key;
        foreach (var objective in node.questObjectives ?? new()) { yield return objective?.reference; yield return objective?.label; }
    }

    /// <summary>Gets the declared world resource kind implied by a node.</summary>
    public static string ReferenceType(Node node)
    {
        var listed = GraphReferences.Kind(node);
        // A kind from GraphReferences.Kind takes precedence over the item fallback.
        if (!string.IsNullOrEmpty(listed)) return listed;
        // Any other node kind gives "", which skips the reference check.
        return new[] { "HasItem", "GiveItem", "TakeItem", "Trade", "HasRecipe" }.Contains(node.kind) ? "Item" : "";
    }

    /// <summary>Reports reusable-block calls with missing or malformed required inputs.</summary>
    public static List<GraphIssue> ReviewCalls(Graph? owner, WorldData world, Func<string, bool>? item = null)
    {
        var issues = new List<GraphIssue>();
        // Missing nodes or world graphs give an empty list, not an error.
        if (owner?.nodes is null || world?.graphs is null) return issues;
        // For duplicate ids only the first graph is kept.
        var graphs = world.graphs.Where(graph => graph is not null && graph.id is not null).GroupBy(graph => graph.id!).ToDictionary(group => group.Key, group => group.First());
        // The owner replaces any stored graph with its id, so a self-call is checked against the
        // owner as passed in.
        if (owner.id is not null) graphs[owner.id] = owner;
        var parent = (owner.parameters ?? new()).Where(value => value?.name is not null).GroupBy(value => value.name!).ToDictionary(group => group.Key, group => group.First());
        // Parent defaults stand in for the owner's own arguments, which are not known here.
        var parentArguments = parent.ToDictionary(pair => pair.Key, pair => pair.Value.defaultValue);
        var definitions = new Dictionary<string, Dictionary<string, GraphParameter>>();
        var invalidDefinition = new Dictionary<string, string>();
        // Ids per reference kind, filled on first use and reused for every later input of that
        // kind.
        var liveIds = new Dictionary<string, HashSet<string>>();
        foreach (var node in owner.nodes.Where(node => node?.kind == "Call"))
        {
            var id = node.reference;
            // A target forwarded through a Graph-kind parameter resolves to its default;
            // DeclaredToken guarantees the name is in parent.
            if (DeclaredToken(owner, id, "Graph")) id = parent[Tokens.Match(id!).Groups[1].Value].defaultValue;
            // Calls to unknown graphs, or to an unresolved forwarded target, are skipped without
            // an issue.
            if (id is null || !graphs.TryGetValue(id, out var target)) continue;
            // Each called block's inputs are checked once; later calls reuse the dictionary or the
            // cached failure message.
            if (!definitions.TryGetValue(id, out var inputs) && !invalidDefinition.ContainsKey(id))
            {
                try
                {
                    if (target.parameters is null || target.parameters.Count > MaximumParameters) throw new InvalidOperationException("The called block has an invalid input list.");
                    inputs = new Dictionary<string, GraphParameter>();
                    foreach (var input in target.parameters)
                    {
                        // The first malformed input rejects the whole definition.
                        if (input is null || input.name is null || !NamePattern.IsMatch(input.name) || !Kinds.Contains(input.kind) || inputs.ContainsKey(input.name)) throw new InvalidOperationException("The called block has an invalid input definition.");
                        Normalize(input, input.defaultValue, true);
                        inputs.Add(input.name, input);
                    }
                    definitions.Add(id, inputs);
                }
                catch (InvalidOperationException exception) { invalidDefinition[id] = exception.Message; }
            }
            // A cached failure is reported on each call node that targets that block.
            if (invalidDefinition.TryGetValue(id, out var failure)) { Add(node, failure); continue; }
            var supplied = new Dictionary<string, string>();
            foreach (var argument in node.callArguments ?? new List<GraphArgument>())
            {
                if (argument is null || argument.name is null || argument.value is null || supplied.ContainsKey(argument.name)) { Add(node, "Use unique block inputs with plain values."); continue; }
                if (!inputs.ContainsKey(argument.name)) { Add(node, "The called block has no input named " + argument.name + "."); continue; }
                supplied.Add(argument.name, argument.value);
            }
            foreach (var input in inputs.Values)
            {
                // An input without a supplied argument is checked through the called block's
                // default.
                var value = supplied.TryGetValue(input.name!, out var forwarded) ? forwarded : input.defaultValue;
                try
                {
                    if (value?.Contains("{param:") == true)
                    {
                        var tokens = Tokens.Matches(value).Cast<Match>().ToArray();
                        // Every placeholder must name a parent input, and nothing malformed may
                        // remain once they are removed.
                        if (tokens.Length == 0 || tokens.Any(token => !parent.ContainsKey(token.Groups[1].Value)) || Tokens.Replace(value, "").Contains("{param:")) throw new InvalidOperationException(input.name + ": Choose a declared parent input.");
                        // Non-Text inputs need the whole value to be one parent parameter of the
                        // same kind; Text inputs may mix placeholders with other text.
                        if (input.kind is not "Text" && !DeclaredToken(owner, value, input.kind!)) throw new InvalidOperationException(input.name + ": Forward a matching " + input.kind + " input.");
                        // A forwarded required parent input with no default is only known at
                        // instantiation, so this input is skipped.
                        if (tokens.Any(token => parent[token.Groups[1].Value].required && parent[token.Groups[1].Value].defaultValue == "")) continue;
                        // Otherwise parent defaults are substituted: an Npc input "{param:boss}"
                        // with parent boss defaulting to "guard" is checked as "guard".
                        value = Expand(value, parentArguments);
                    }
                    value = Normalize(input, value, !input.required);
                    // Empty optional values need no further check; an empty required one has
                    // already thrown in Normalize.
                    if (value == "") continue;
                    // Item ids are checked only through the optional callback, since ReferenceKind
                    // excludes Item.
                    if (input.kind == "Item" && item is not null && !item(value)) throw new InvalidOperationException(input.name + ": This item is not installed.");
                    if (!ReferenceKind(input.kind!)) continue;
                    if (!liveIds.TryGetValue(input.kind!, out var live)) { live = GraphReferences.Targets(world, input.kind!).Select(reference => reference.id).ToHashSet(); liveIds.Add(input.kind!, live); }
                    // Each failure becomes an issue on the call node rather than stopping the
                    // review.
                    if (!live.Contains(value)) throw new InvalidOperationException(input.name + ": The selected " + input.kind + " is unavailable.");
                }
                catch (InvalidOperationException exception) { Add(node, exception.Message); }
            }
        }

        return issues;
        // Every issue records the call node's id and is marked as an error.
        void Add(Node node, string message) => issues.Add(new GraphIssue { node = node.id, error = true, message = message });
    }

    /// <summary>Lists typed references an installable graph includes, including defaults of nested blocks.</summary>
    public static IEnumerable<(string Kind, string Id)> PackageDependencies(Graph graph, IEnumerable<Graph>? knownGraphs)
    {
        // The owner's non-empty reference-kind defaults are listed first; the iterator is lazy and
        // pairs are not de-duplicated.
        foreach (var input in graph.parameters ?? new()) if (ReferenceKind(input.kind!) && input.defaultValue != "") yield return (input.kind!, input.defaultValue!);
        foreach (var node in graph.nodes.Where(node => node.kind == "Call"))
        {
            // Only a direct id is matched, so a call whose target is a placeholder is skipped.
            var target = knownGraphs?.FirstOrDefault(value => value.id == node.reference);
            if (target is null) continue;
            foreach (var argument in node.callArguments ?? new())
            {
                var input = target.parameters?.Find(value => value.name == argument.name);
                // Forwarded placeholders are skipped because their values come from the owner's
                // parameters, listed above; empty values add nothing.
                if (input is not null && ReferenceKind(input.kind!) && argument.value != "" && !IsToken(argument.value)) yield return (input.kind!, argument.value!);
            }
        }
    }

    /// <summary>Replaces typed resources supplied to reusable-block calls using a installed-content remap.</summary>
    public static void RemapContent(Graph graph, IReadOnlyDictionary<string, string> remap, IEnumerable<Graph>? knownGraphs)
    {
        foreach (var node in graph.nodes.Where(node => node.kind == "Call"))
        {
            // Reverse lookup: if node.reference already holds a remapped id, the key mapping to it
            // is the prior id; with no match the default pair's null key falls back to
            // node.reference.
            var targetId = remap.FirstOrDefault(pair => pair.Value == node.reference).Key ?? node.reference;
            // The target block is found under either its prior or its remapped id.
            var target = knownGraphs?.FirstOrDefault(value => value.id == node.reference || value.id == targetId);
            foreach (var argument in node.callArguments ?? new())
            {
                var input = target?.parameters?.Find(value => value.name == argument.name);
                // Only reference-kind inputs are rewritten; values absent from the map stay as
                // they are.
                if (input is not null && ReferenceKind(input.kind!) && remap.TryGetValue(argument.value!, out var replacement)) argument.value = replacement;
            }
        }

        // The graph's own reference-kind defaults are remapped the same way.
        foreach (var input in graph.parameters ?? new()) if (ReferenceKind(input.kind!) && remap.TryGetValue(input.defaultValue!, out var replacement)) input.defaultValue = replacement;
    }

    /// <summary>Assigns fresh diagram identifiers to imported sections and remaps their members.</summary>
    public static void RemapSections(Graph graph, IReadOnlyDictionary<string, string> nodeIds)
    {
        // Each section gets a new id; members without an entry in nodeIds are dropped, and the
        // rest are mapped and de-duplicated.
        foreach (var section in graph.sections ?? new()) { section.id = Id.New(); section.nodeIds = section.nodeIds.Where(nodeIds.ContainsKey).Select(id => nodeIds[id]).Distinct().ToList(); }
    }
}

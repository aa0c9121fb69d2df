/*
 * Keeps two optional inventory mods from changing a locked grave, using Harmony patches that Ready
 * applies on its first call. Ready finds the mods' members by reflection and caches the result. A
 * missing member marks the integration unavailable, which makes Pending, and so
 * GraveRecoveryNative.Busy, report busy and blocks every freeze. The sort prefix skips sorting on
 * locked containers. The chest prefix answers requests on locked containers with the mod's own
 * fallback response instead of running its handler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace VariantWeaver;

internal static class GraveRecoveryIntegrations
{
    /// <summary>
    /// What is needed to refuse one chest RPC: a constructor that reads the request from its
    /// package, the fallback closed over the response type, the response serializer, and the routed
    /// RPC name used for the reply.
    /// </summary>
    private sealed class ChestRequest
    {
        internal ConstructorInfo read;
        internal MethodInfo fallback;
        internal MethodInfo write;
        internal string response;
    }

    /// <summary>
    /// Keyed by the patched method, so the single ChestRpc prefix finds its entry through
    /// __originalMethod.
    /// </summary>
    private static readonly Dictionary<MethodBase, ChestRequest> chestRequests = new();
    private static bool checkedIntegrations;
    /// <summary>
    /// Once set, nothing in this class clears it, so the integration stays unavailable for the rest
    /// of the session.
    /// </summary>
    private static bool integrationUnavailable;
    private static FieldInfo chestPackages;
    private static Type chestRequest;
    private static PropertyInfo chestSource;
    private static PropertyInfo chestTarget;

    /// <summary>
    /// The first call patches; later calls only return the cached result. When neither mod is
    /// loaded, nothing is patched and the result is true.
    /// </summary>
    internal static bool Ready()
    {
        if (checkedIntegrations) return !integrationUnavailable;
        checkedIntegrations = true;
        try
        {
            var harmony = new Harmony("com.zenberel.weaver");
            var quickStackStore = OptionalIntegration.FindType("QuickStackStore.ContainerPatch");
            if (quickStackStore != null)
            {
                // The handler is looked up by its exact (long, Container) signature; a missing
                // handler counts as a changed mod and fails the integration.
                var sort = AccessTools.Method(quickStackStore, "RPC_RequestSort", new[] { typeof(long), typeof(Container) });
                if (sort == null) throw new MissingMethodException("QuickStackStore grave sorting changed.");
                harmony.Patch(sort, prefix: new HarmonyMethod(typeof(GraveRecoveryIntegrations), nameof(QuickStackSort)) { priority = Priority.First });
            }
            var multiUserChest = OptionalIntegration.FindType("MultiUserChest.ContainerRPCHandler");
            // Without the chest mod only the sort patch is needed. chestPackages stays null, so
            // Pending finds nothing pending.
            if (multiUserChest == null) return true;
            var assembly = multiUserChest.Assembly;
            chestRequest = assembly.GetType("MultiUserChest.IRequest", true);
            chestSource = chestRequest.GetProperty("SourceInventory");
            chestTarget = chestRequest.GetProperty("TargetInventory");
            chestPackages = AccessTools.Field(assembly.GetType("MultiUserChest.PackageHandler", true), "Packages");
            // FallbackResponse must be a generic definition so that it can be closed over each
            // response type below.
            var generic = AccessTools.Method(multiUserChest, "FallbackResponse");
            if (chestSource == null || chestTarget == null || chestPackages == null || generic == null || !generic.IsGenericMethodDefinition)
                throw new MissingMemberException("MultiUserChest pending requests or failure response changed.");
            // Each tuple gives the handler method, the request type, the response type and the
            // routed RPC that carries the reply.
            var operations = new[]
            {
                ("RPC_RequestItemAdd", "RequestChestAdd", "RequestChestAddResponse", "MUC_RequestItemAddResponse"),
                ("RPC_RequestItemRemove", "RequestChestRemove", "RequestChestRemoveResponse", "MUC_RequestItemRemoveResponse"),
                ("RPC_RequestItemMove", "RequestMove", "RequestMoveResponse", "MUC_RequestItemMoveResponse"),
                ("RPC_RequestItemConsume", "RequestConsume", "RequestConsumeResponse", "MUC_RequestItemConsumeResponse"),
                ("RPC_RequestDrop", "RequestDrop", "RequestDropResponse", "MUC_RequestItemDropResponse")
            };
            // Every operation must resolve, or the whole integration is marked unavailable.
            foreach (var (requestName, requestType, responseType, response) in operations)
            {
                var method = AccessTools.Method(multiUserChest, requestName, new[] { typeof(long), typeof(ZDOID), typeof(ZPackage) });
                var requestClass = assembly.GetType("MultiUserChest." + requestType, true);
                var responseClass = assembly.GetType("MultiUserChest." + responseType, true);
                var read = requestClass.GetConstructor(new[] { typeof(ZPackage) });
                var write = responseClass.GetMethod("WriteToPackage");
                if (method == null || read == null || write == null || write.ReturnType != typeof(ZPackage))
                    throw new MissingMemberException($"MultiUserChest {requestName} changed.");
                chestRequests.Add(method, new ChestRequest
                {
                    read = read,
                    fallback = generic.MakeGenericMethod(responseClass),
                    write = write,
                    response = response
                });
            }
            // The prefix runs first so that a locked request is refused before other prefixes act
            // on it.
            var prefix = new HarmonyMethod(typeof(GraveRecoveryIntegrations), nameof(ChestRpc)) { priority = Priority.First };
            foreach (var method in chestRequests.Keys) harmony.Patch(method, prefix: prefix);
        }
        catch (Exception error)
        {
            integrationUnavailable = true;
            Plugin.Instance?.LogWarning("Grave recovery cannot secure an inventory mod: " + error.GetBaseException().Message);
        }
        return !integrationUnavailable;
    }

    /// <summary>
    /// True means busy. An unavailable integration always counts as busy, and so does a package
    /// table that is not a dictionary. A null container is not busy. A reflection failure marks the
    /// integration unavailable for good.
    /// </summary>
    internal static bool Pending(Container container)
    {
        if (!Ready()) return true;
        if (!container || chestPackages == null) return false;
        var inventory = container.GetInventory();
        try
        {
            if (chestPackages.GetValue(null) is not IDictionary requests) return true;
            foreach (var request in requests.Values)
                if (chestRequest.IsInstanceOfType(request) &&
                    (chestSource.GetValue(request) == inventory || chestTarget.GetValue(request) == inventory))
                    return true;
        }
        catch (Exception error)
        {
            integrationUnavailable = true;
            Plugin.Instance?.LogWarning("Grave recovery pending chest request: " + error.GetBaseException().Message);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returning false makes Harmony skip the sort, but only for containers that hold a lock.
    /// </summary>
    private static bool QuickStackSort(Container container) => !GraveRecoveryNative.IsLocked(container);

    /// <summary>
    /// Unlocked containers run the original handler. For a locked one, the request is rebuilt from
    /// the package and the fallback response is sent back to the sender under the reply RPC name.
    /// The original is skipped even when the reply cannot be built; that failure is only logged.
    /// </summary>
    private static bool ChestRpc(MethodBase __originalMethod, long sender, ZDOID containerId, ZPackage package)
    {
        if (!GraveRecoveryNative.IsLocked(containerId)) return true;
        try
        {
            var operation = chestRequests[__originalMethod];
            var read = operation.read.Invoke(new object[] { package });
            // The request is passed only if it implements the mod's request interface; otherwise
            // the fallback receives null.
            var response = operation.fallback.Invoke(null, new[] { chestRequest.IsInstanceOfType(read) ? read : null });
            var result = (ZPackage)operation.write.Invoke(response, null);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, operation.response, containerId, result);
        }
        catch (Exception error)
        {
            Plugin.Instance?.LogWarning("Grave recovery refused a chest request: " + error.GetBaseException().Message);
        }
        return false;
    }
}

// Stand-in for Crucible's step-aside: a product names the mods it yields to, and yields while any of them is loaded.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class SourceMod
    {
        public SourceMod(string guid, string name) { Guid = guid; Name = name; }

        public string Guid { get; }
        public string Name { get; }
    }

    public sealed class StepAsideDeclaration
    {
        internal StepAsideDeclaration(string productId, IReadOnlyList<SourceMod> sources) { ProductId = productId; Sources = sources; }

        public string ProductId { get; }
        public IReadOnlyList<SourceMod> Sources { get; }
    }

    public sealed class StepAsideDecision
    {
        internal StepAsideDecision(IReadOnlyList<SourceMod> present) { Present = present; }

        /// <summary>The declared mods that are loaded now.</summary>
        public IReadOnlyList<SourceMod> Present { get; }
    }

    public sealed class StepAsideRegistry
    {
        private readonly Dictionary<string, StepAsideDeclaration> declarations = new Dictionary<string, StepAsideDeclaration>(StringComparer.Ordinal);

        public IEnumerable<StepAsideDeclaration> Declared(string productId)
        {
            lock (declarations)
                return declarations.TryGetValue(productId, out StepAsideDeclaration d) ? new[] { d } : Array.Empty<StepAsideDeclaration>();
        }

        internal void Declare(StepAsideDeclaration declaration)
        {
            lock (declarations) declarations[declaration.ProductId] = declaration;
        }
    }

    public static class CyribexStepAside
    {
        /// <summary>Declares (or replaces) what a product steps aside for.</summary>
        public static void Declare(string productId, string name, IEnumerable<SourceMod> sources)
        {
            Plugin.Services.StepAside.Declare(new StepAsideDeclaration(productId, sources.ToArray()));
        }

        public static StepAsideDecision Decide(string productId)
        {
            SourceMod[] present = Plugin.Services.StepAside.Declared(productId)
                .SelectMany(d => d.Sources).Where(s => Chainloader.PluginInfos.ContainsKey(s.Guid)).ToArray();
            return new StepAsideDecision(present);
        }

        public static bool ShouldYield(string productId) => Decide(productId).Present.Count > 0;
    }
}

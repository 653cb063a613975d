// Stand-in for Crucible's data-file registry: products offer their text files (one per product and name) until they withdraw them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class DataFileRegistration
    {
        // read, validate and apply are for Crucible's editor, which the stand-in does not have.
        public DataFileRegistration(string productId, string name, string path, Func<string> read,
            Func<string, IReadOnlyList<string>> validate, Func<string, string, bool> apply)
        {
            ProductId = productId; Name = name;
        }

        public string ProductId { get; }
        public string Name { get; }
    }

    public static class CyribexDataFiles
    {
        private static readonly List<DataFileRegistration> files = new List<DataFileRegistration>();

        /// <summary>Offers a file until the handle is disposed; one file per product and name.</summary>
        public static IDisposable Register(DataFileRegistration registration)
        {
            lock (files)
            {
                if (files.Any(f => f.ProductId == registration.ProductId && string.Equals(f.Name, registration.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("Data file already registered: " + registration.ProductId + "/" + registration.Name);
                files.Add(registration);
            }
            return new Handle(registration);
        }

        private sealed class Handle(DataFileRegistration registration) : IDisposable
        {
            public void Dispose() { lock (files) files.Remove(registration); }
        }
    }
}

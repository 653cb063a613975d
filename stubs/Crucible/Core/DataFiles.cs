// Stand-in for Crucible's data-file registry: products offer their text files (one per product and name) until they withdraw them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class DataFileRegistration
    {
        public DataFileRegistration(string productId, string name, string path, Func<string> read,
            Func<string, IReadOnlyList<string>> validate, Func<string, string, bool> apply)
        {
            ProductId = productId; Name = name; this.read = read; this.validate = validate; this.apply = apply;
        }

        private readonly Func<string> read;
        private readonly Func<string, IReadOnlyList<string>> validate;
        private readonly Func<string, string, bool> apply;

        public string ProductId { get; }
        public string Name { get; }

        /// <summary>The editor's save: the text is checked first, then applied over the text it was read as.</summary>
        public IReadOnlyList<string> Edit(string text)
        {
            string original = read();
            IReadOnlyList<string> errors = validate(text);
            if (errors.Count > 0) return errors;
            return apply(original, text) ? errors : new[] { "The product did not apply the text." };
        }
    }

    public static class CyribexDataFiles
    {
        private static readonly List<DataFileRegistration> files = new List<DataFileRegistration>();

        /// <summary>The file a product offers under that name, or null.</summary>
        public static DataFileRegistration Find(string productId, string name)
        {
            lock (files) return files.FirstOrDefault(f => f.ProductId == productId && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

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

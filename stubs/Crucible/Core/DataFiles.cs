// Stand-in for Crucible's data-file registry: products offer their text files to an editor that reads, validates and applies them.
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
            ProductId = productId ?? throw new ArgumentNullException(nameof(productId));
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Path = path;
            Read = read ?? throw new ArgumentNullException(nameof(read));
            Validate = validate ?? throw new ArgumentNullException(nameof(validate));
            Apply = apply ?? throw new ArgumentNullException(nameof(apply));
        }

        public string ProductId { get; }
        public string Name { get; }
        public string Path { get; }
        /// <summary>The current text.</summary>
        public Func<string> Read { get; }
        /// <summary>The errors a new text would have (none: it may be applied).</summary>
        public Func<string, IReadOnlyList<string>> Validate { get; }
        /// <summary>(original, new text): writes the new text when the original is still current.</summary>
        public Func<string, string, bool> Apply { get; }
    }

    public static class CyribexDataFiles
    {
        private static readonly List<DataFileRegistration> files = new List<DataFileRegistration>();

        /// <summary>Host (an editor's part): every file offered now.</summary>
        public static IReadOnlyList<DataFileRegistration> Registered
        {
            get { lock (files) return files.ToArray(); }
        }

        /// <summary>Offers a file until the handle is disposed; one file per product and name.</summary>
        public static IDisposable Register(DataFileRegistration registration)
        {
            if (registration == null) throw new ArgumentNullException(nameof(registration));
            lock (files)
            {
                if (files.Any(f => f.ProductId == registration.ProductId && string.Equals(f.Name, registration.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("Data file already registered: " + registration.ProductId + "/" + registration.Name);
                files.Add(registration);
            }
            return new Handle(registration);
        }

        private sealed class Handle : IDisposable
        {
            private DataFileRegistration registration;

            internal Handle(DataFileRegistration registration) { this.registration = registration; }

            public void Dispose()
            {
                if (registration == null) return;
                lock (files) files.Remove(registration);
                registration = null;
            }
        }
    }
}

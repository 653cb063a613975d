/*
 * Immutable record of one import mapping: source and target setting ids, the source's original
 * value, the value to apply, and the target's current value.
 */
using ZalraRia.Kindle.Config;

namespace ZalraRia.Kindle.Runtime
{
    public sealed class KindleImportValue
    {
        internal KindleImportValue(string source, string target, string original, string value, string current)
        {
            SourceId = source;
            TargetId = target;
            SourceValue = original;
            Value = value;
            CurrentValue = current;
        }

        public string SourceId { get; }
        public string TargetId { get; }
        public string SourceValue { get; }
        public string Value { get; }
        public string CurrentValue { get; }
    }
}

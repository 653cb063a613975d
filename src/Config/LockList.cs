// The player settings a server has locked; none are kept now, so the list is always empty.
namespace ZalraRia.Kindle.Config
{
    public sealed class LockList
    {
        public static readonly LockList Empty = new LockList();

        private LockList()
        {
        }
    }
}

namespace ZalraRia.Kindle.Salvage
{
    /// <summary>
    /// What a chest transfer does after one try of the provider's take.
    /// </summary>
    public enum ChestTakeStep
    {
        Wait,
        Delivered,
        NotIt,
        GiveUp
    }

    /// <summary>
    /// Reads the chest take's status codes: 0 taken, 1 pending (ask again next frame), 2 the item
    /// is not there, 3 given up. A take that delivered counts as delivered whatever it answered; a
    /// pending take waits at most Timeout seconds from the start, then gives up.
    /// </summary>
    public sealed class ChestTakeRetry
    {
        public const int Taken = 0, Pending = 1, NotThere = 2;
        public const double Timeout = 3.0;

        private readonly double start;

        public ChestTakeRetry(double start)
        {
            this.start = start;
        }

        public ChestTakeStep Next(int status, bool delivered, double now)
        {
            if (delivered) return ChestTakeStep.Delivered;
            switch (status)
            {
                case Pending: return now - start < Timeout ? ChestTakeStep.Wait : ChestTakeStep.GiveUp;
                case NotThere: return ChestTakeStep.NotIt;
                // Taken without a delivery, given up or an unknown code: the transfer ends.
                default: return ChestTakeStep.GiveUp;
            }
        }
    }
}

namespace ZalraRia.Timber.Runtime.Adopted
{
    /// <summary>Switches a piece's support-wear flag for one call and puts it back afterwards.</summary>
    public static class SupportWearKernel
    {
        /// <summary>Sets the flag and returns the value it had.</summary>
        public static bool Swap(ref bool flag, bool value)
        {
            bool original = flag;
            flag = value;
            return original;
        }

        public static void Restore(ref bool flag, bool original) => flag = original;
    }
}

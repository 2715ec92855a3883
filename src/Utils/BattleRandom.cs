namespace VALRORIO.Utils
{
    /// <summary>
    /// The battle's seeded generator (xorshift32). The same seed always gives the same numbers on
    /// every machine, which is what lets a replay end like the fight it records.
    /// </summary>
    public class BattleRandom
    {
        private int seed;
        private uint state;

        /// <summary>
        /// How many numbers were drawn since the seed was set.
        /// </summary>
        public int Count { get; private set; }

        public float LastValue { get; private set; }

        /// <summary>
        /// Picks a fresh seed from the clock-seeded system generator, sets it and returns it.
        /// </summary>
        public int ResetRandomSeed()
        {
            int fresh = new System.Random().Next();
            SetRandomSeed(fresh);
            return fresh;
        }

        public void SetRandomSeed(int seed)
        {
            this.seed = seed;
            // xorshift never leaves a zero state, so a zero seed is moved off it.
            state = (uint)seed ^ 0x9E3779B9u;
            if (state == 0)
            {
                state = 1;
            }
            Count = 0;
            LastValue = 0;
        }

        public int GetRandomSeed()
        {
            return seed;
        }

        /// <summary>
        /// A number in [0, 1), from the top 24 bits of the state so that every value is exact.
        /// </summary>
        public float Random()
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            ++Count;
            LastValue = (state >> 8) * (1f / 16777216f);
            return LastValue;
        }

        public float Random(float max)
        {
            return Random() * max;
        }

        public float Random(float min, float max)
        {
            return min + Random() * (max - min);
        }

        /// <summary>
        /// A whole number in [0, n).
        /// </summary>
        public int RandomInt(int n)
        {
            int value = (int)(Random() * n);
            return value < n ? value : n - 1;
        }

        /// <summary>
        /// True with probability p; a p of 1 or more is always true, 0 or less never.
        /// </summary>
        public bool RandomBoolean(float p)
        {
            return Random() < p;
        }
    }
}

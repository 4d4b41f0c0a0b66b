/*
 * Stores a dotted version as a list of integers, parses it from text and compares versions number
 * by number. Text that fails to parse leaves no numbers, so it prints as nothing and compares as
 * all zeros.
 */
using System.Collections.Generic;
using System.Globalization;

namespace MD11InstallManager
{
    /// <summary>
    /// A dotted numeric version such as 1.2 or 1.10.0
    /// </summary>
    public class PackageVersion
    {
        private List<int> numbers = new List<int>();

        public PackageVersion(string version)
        {
            Parse(version);
        }

        public bool Parse(string version)
        {
            // The old numbers are dropped before parsing starts, so a failed Parse also wipes an
            // earlier value.
            numbers = new List<int>();
            if (string.IsNullOrEmpty(version))
                return false;

            foreach (string part in version.Split('.'))
            {
                int number;
                // NumberStyles.None refuses signs, spaces and empty parts, so "1..2", "1." and
                // "-1" fail, and so does a part too large for an int; the part already read is
                // cleared.
                if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out number))
                {
                    numbers.Clear();
                    return false;
                }
                numbers.Add(number);
            }

            return true;
        }

        public bool IsNewerThan(PackageVersion other)
        {
            // Compare number by number, a missing number counts as 0
            for (int i = 0; i < numbers.Count || i < other.numbers.Count; i++)
            {
                int mine = i < numbers.Count ? numbers[i] : 0;
                int theirs = i < other.numbers.Count ? other.numbers[i] : 0;
                if (mine != theirs)
                    return mine > theirs;
            }

            return false;
        }

        public override string ToString()
        {
            // Leading zeros are not kept, so "01.2" prints as "1.2".
            return string.Join(".", numbers);
        }
    }
}

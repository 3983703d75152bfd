/*
 * Holds one static string-to-int map, Codes, which stays null until assigned.
 */
namespace midaLio
{
    using System.Collections.Generic;

    internal sealed class LookupTables
    {
        static internal Dictionary<string, int> Codes;
    }
}

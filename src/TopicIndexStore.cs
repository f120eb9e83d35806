/*
 * Declares one static string-to-integer map, null until something assigns it.
 */
using System.Collections.Generic;

internal class TopicIndexStore
{
    internal static Dictionary<string, int> Entries;
}

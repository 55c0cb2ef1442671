/*
 * Expands a path pattern relative to a base directory into the full paths of the files that match
 * it, resolving one segment at a time. The pattern is split on forward and back slashes. Segments
 * containing * or ? are matched as patterns, and the others as literal names. A missing base
 * directory or an empty pattern gives an empty array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class FileGlobMatcher
{
    public static string[] GetMatchingFiles(string baseDirectory, string listBasedOnCommaOrSlash)
    {
        string[] tokens = listBasedOnCommaOrSlash.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        List<string> lst = new List<string>();
        if (Directory.Exists(baseDirectory))
            AddEntries(baseDirectory, tokens, 0, lst);
        return lst.ToArray();
    }

    private static void AddEntries(string currentDirectory, string[] tokens, int startIndex, List<string> lst)
    {
        if (startIndex >= tokens.Length)
            return;
        string token = tokens[startIndex];
        bool last = (startIndex == tokens.Length - 1);
        bool hasWilcards = token.Contains('*') || token.Contains('?');
        if (last)
        {
            if (hasWilcards)
            {
                foreach (string file in Directory.GetFiles(currentDirectory, token))
                    lst.Add(file);
            }
            else
            {
                string fn = Path.Combine(currentDirectory, token);
                if (File.Exists(fn))
                    lst.Add(fn);
            }
        }
        else if (hasWilcards)
        {
            foreach (string dir in Directory.GetDirectories(currentDirectory, token))
                AddEntries(dir, tokens, startIndex + 1, lst);
        }
        else
        {
            string dir = Path.Combine(currentDirectory, token);
            if (Directory.Exists(dir))
                AddEntries(dir, tokens, startIndex + 1, lst);
        }
    }
}

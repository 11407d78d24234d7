/*
 * Splits a command line into arguments on whitespace, with double quotes grouping text that
 * contains spaces. Empty or whitespace-only input yields nothing.
 */
using System.Collections.Generic;

namespace Garbedor.Infra.Agent;

internal static class StringExtensions{

    internal static IEnumerable<string> ParseArguments(this string commandLine){			
        if (string.IsNullOrWhiteSpace(commandLine)){
            yield break;
        }

        var result = new System.Text.StringBuilder();
        var inQuotes = false;

        foreach (var c in commandLine){
            if (c == '"' && !inQuotes){
                inQuotes = true;
                continue;
            }
            // A quote while inside quotes closes the group, so 'a "b c"' yields a and b c; empty
            // pieces are never yielded.
            if (c == '"' || (char.IsWhiteSpace(c) && !inQuotes)){
                if (result.Length > 0) {
                    var item = result.ToString();
                    result.Clear();
                    inQuotes = false;
                    yield return item;
                }
            }
            else{
                result.Append(c);
            }
        }

        if (result.Length > 0){
            yield return result.ToString();
        }
    }
		
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LorriMex.CSV;

// Usage: dotnet run --project example -- FILE [tab]
// Reads FILE as UTF-8 with a header row and prints the header, then each row.
try
{
    char delimit = args.Length > 1 && args[1] == "tab" ? '\t' : ',';
    var reader = new CSVReader(args[0], Encoding.UTF8, delimit);
    var lines = new List<string>();
    reader.Read((values, error, info) =>
    {
        string line = string.Join(" | ", values);
        lines.Add(error ? line + "  <- " + info.Message : line);
        return true;
    });
    Console.WriteLine("header: " + string.Join(" | ", reader.HeaderValues ?? new string[0]));
    lines.ForEach(Console.WriteLine);
    return 0;
}
catch (Exception e) when (e is FileNotFoundException || e is CSVDelimitException || e is CSVLineCodeException)
{
    Console.WriteLine(e.Message);
    return 1;
}

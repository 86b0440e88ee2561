// Does SMath Studio's part for the plug-in: SQLiteQuery(args[0], args[1]) on a worksheet in the current folder.
using System;
using System.IO;
using SMath.Manager;
using SMath.Math;

using (var plugin = new SQLitePlugin.SQLitePlugin()) {
    plugin.Initialize();
    foreach (TermInfo info in plugin.GetTermsHandled(new SessionProfile()))
        Console.WriteLine(info.Text + " " + info.Description);

    // The terms are in reverse Polish order: the function term with ArgsCount 2 pops the two
    // quoted operands as its arguments, so args[0] becomes the database path and args[1] the
    // query.
    Entry entry = Entry.Create(new[] {
        new Term("\"" + args[0] + "\"", TermType.Operand, 0),
        new Term("\"" + args[1] + "\"", TermType.Operand, 0),
        new Term("SQLiteQuery", TermType.Function, 2) });
    var worksheet = new Store { FileName = Path.Combine(Environment.CurrentDirectory, "worksheet.sm") };
    try {
        // The returned flag is ignored here; a declined entry would leave the result null, while
        // failures such as an unopenable file throw.
        plugin.TryEvaluateExpression(entry, worksheet, out Entry result);
        Console.WriteLine(result);
    } catch (Exception e) {
        Console.WriteLine("Error: " + e.Message);
    }
}

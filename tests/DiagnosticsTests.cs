using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class DiagnosticsTests
{
    readonly ITestOutputHelper output;
    public DiagnosticsTests(ITestOutputHelper output) { this.output = output; }

    [Fact]
    public void Explore()
    {
        var run = new GameRun();
        run.NewWorld();
        run.Run("MenuBoxUIMachine.QuitToMenu", "frames 60");
        string file = Path.Combine(run.dataPath, "save0.save");
        long len = new FileInfo(file).Length;
        output.WriteLine("len " + len);
        using (var fs = new FileStream(file, FileMode.Open)) fs.SetLength(len * 2 / 3);
        int before = UnityCrashAnalyticsTosser.GetTosses().Length;
        run.LoadFirstSave();
        output.WriteLine("tosses " + before + " -> " + UnityCrashAnalyticsTosser.GetTosses().Length);
        foreach (var l in run.log.Where(l => !l.StartsWith("[START]"))) output.WriteLine(l);
    }
}

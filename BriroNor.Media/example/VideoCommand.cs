using BriroNor.Media.Video;

/// <summary>The video part of the example: says what is wrong with a video, then repairs it.</summary>
static class VideoCommand
{
    public static int Run(string broken, string output, string? reference)
    {
        try
        {
            var diagnosis = VideoRepairer.Inspect(broken);
            Console.WriteLine($"{diagnosis.Problem}: {diagnosis.Summary}");
            foreach (var t in diagnosis.Tracks)
                Console.WriteLine($"  {t.Kind} {t.Codec}{(t.Width > 0 ? $" {t.Width}x{t.Height}" : "")}: {t.FramesInFile} of {t.Frames} frames in the file, {t.Seconds:0.0} s");
            if (!diagnosis.CanRepair)
                return 1;

            var result = VideoRepairer.Repair(broken, output, reference);
            Console.WriteLine($"{result.Method}: {result.OutputPath}");
            foreach (var t in result.Tracks)
                Console.WriteLine($"  {t.Kind} {t.Codec}: {t.Frames} frames, {t.Seconds:0.0} s");
            Console.WriteLine($"{result.Seconds:0.0} s written");
            foreach (var warning in result.Warnings)
                Console.WriteLine("Warning: " + warning);
            return 0;
        }
        // A video that cannot be read, and what the repair refuses or cannot do, is said in its message.
        catch (Exception e) when (e is InvalidOperationException or InvalidDataException or NotSupportedException or IOException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}

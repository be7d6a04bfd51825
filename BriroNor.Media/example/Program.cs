// The library's short example: finds and saves photos, inspects and repairs videos.
return args.FirstOrDefault() switch
{
    "photos" when args.Length == 3 => PhotoCommand.Run(args[1], args[2]),
    "video" when args.Length is 3 or 4 => VideoCommand.Run(args[1], args[2], args.ElementAtOrDefault(3)),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine("""
        Usage:
          photos SOURCE FOLDER             finds the pictures on a disk image or device and saves them in FOLDER
          video BROKEN OUTPUT [REFERENCE]  inspects a video and repairs it into OUTPUT
        """);
    return 2;
}

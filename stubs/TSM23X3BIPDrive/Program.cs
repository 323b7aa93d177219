// Stand-in for a TSM23X3BIP drive: serves the drive on the address given until the process is stopped.
using TSM23X3BIPDrive;

using var drive = new DriveStandIn(args[0]);
Console.WriteLine($"TSM23X3BIP drive stand-in listening on {args[0]}:7776. Ctrl+C stops it.");
Thread.Sleep(Timeout.Infinite);

/*
 * Stand-in for the game client, which can't be had here: the stub server publishes it as the game
 * build. Started by the launcher, it writes down the session it was handed, in last-start.txt
 * beside itself, and on its output.
 */
var folder = AppDomain.CurrentDomain.BaseDirectory;
var line = $"Started for session {Environment.GetEnvironmentVariable("EVVINO_SESSION")}, expiring {Environment.GetEnvironmentVariable("EVVINO_SESSION_EXPIRES")}";
File.WriteAllText(Path.Combine(folder, "last-start.txt"), line);
Console.WriteLine(line);

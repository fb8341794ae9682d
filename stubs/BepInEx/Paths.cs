namespace BepInEx { public static class Paths { public static string ConfigPath; } }

using MelonLoader;

[assembly: MelonInfo(typeof(EuphoriaLite.EuphoriaLiteMod), "EuphoriaLite", "1.0.86", "EuphoriaLite")]

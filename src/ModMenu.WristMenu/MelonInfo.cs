using MelonLoader;

[assembly: MelonInfo(typeof(ModMenu.Main), "ModMenu", "0.4", "ModMenu")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

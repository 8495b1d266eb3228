// Stand-in for the game's own settings (Assets.Scripts.Game), which can't be had here: the
// one setting the plug-in reads, the Tree View Distance in metres. The host sets Instance.
namespace Assets.Scripts;

public class Game
{
    public static Game Instance { get; set; }

    public GameSettings Settings { get; } = new GameSettings();
}

public class GameSettings
{
    public GameQualitySettings Quality { get; } = new GameQualitySettings();
}

public class GameQualitySettings
{
    public EnvironmentSettings Environment { get; } = new EnvironmentSettings();
}

public class EnvironmentSettings
{
    public FloatSetting TreeDistance { get; } = new FloatSetting { Value = 2500f };
}

public class FloatSetting
{
    public float Value { get; set; }
}

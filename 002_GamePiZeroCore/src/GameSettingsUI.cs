namespace GamePiZero.Core;

/// <summary>
/// Every lifecycle method does nothing.
/// </summary>
public class GameSettingsUI : Game
{
    public override void Load(GamePiZero context)
    {

    }

    public override void Unload(GamePiZero context)
    {

    }

    public override void Update(GamePiZero context)
    {

    }
}

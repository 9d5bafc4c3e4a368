/*
 * An abstract base for the programs that GamePiZero hosts. The host calls Load when the game
 * becomes current and Update once per frame while it is active. It calls Unload when the game is
 * replaced, quit or the loop ends. The file helpers resolve names against the application's base
 * directory, so assets sit beside the executable.
 */
namespace GamePiZero.Core;

public abstract class Game
{
    public abstract void Load(GamePiZero context);
    public abstract void Update(GamePiZero context);
    public abstract void Unload(GamePiZero context);

    public MultiImage565 LoadImage(string resourceName)
        => MultiImage565.FromFile(Path.Combine(
            AppContext.BaseDirectory,
            resourceName
        ));

    public byte[] LoadFile(string resourceName)
        => File.ReadAllBytes(Path.Combine(
            AppContext.BaseDirectory,
            resourceName
        ));

    public void SaveFile(string resourceName, byte[] data)
        => File.WriteAllBytes(Path.Combine(
            AppContext.BaseDirectory,
            resourceName
        ), data);

    public string GetPath(string resourceName)
        => Path.Combine(AppContext.BaseDirectory, resourceName);
}

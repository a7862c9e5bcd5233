/*
 * Resolves the configured client folder and game executable into full paths and reports what
 * exists. Every problem is returned as an ErrorMessage in the result instead of being thrown; only
 * a null config throws. GameClientRoot is preferred over ClientRoot, and the executable must be a
 * relative path that stays inside that folder. Checks run in order, and the first failure returns
 * at once with later fields left empty or false.
 */
using Launcher.Core;

namespace Launcher.Game;

public sealed record ClientValidationResult(
    bool ClientRootExists,
    bool GameExecutableExists,
    string ClientRoot,
    string GameExecutablePath,
    string? ErrorMessage)
{
    /// <summary>
    /// A result with no error is still invalid when the folder or the executable does not exist on
    /// disk.
    /// </summary>
    public bool IsValid => ClientRootExists && GameExecutableExists && string.IsNullOrWhiteSpace(ErrorMessage);
}

public static class ClientValidator
{
    public static ClientValidationResult Validate(LauncherConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        var rawClientRoot = string.IsNullOrWhiteSpace(config.GameClientRoot)
            ? config.ClientRoot
            : config.GameClientRoot;

        if (string.IsNullOrWhiteSpace(rawClientRoot))
        {
            return new ClientValidationResult(
                false,
                false,
                string.Empty,
                string.Empty,
                "Путь к игровому клиенту не задан.");
        }

        string clientRoot;
        try
        {
            clientRoot = Path.GetFullPath(rawClientRoot).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex)
        {
            return new ClientValidationResult(
                false,
                false,
                rawClientRoot,
                string.Empty,
                "Некорректный путь к игровому клиенту: " + ex.Message);
        }

        var clientRootExists = Directory.Exists(clientRoot);

        if (string.IsNullOrWhiteSpace(config.GameExecutable))
        {
            return new ClientValidationResult(
                clientRootExists,
                false,
                clientRoot,
                string.Empty,
                "Путь к игровому EXE не задан.");
        }

        // Rooted paths are refused outright, so an absolute setting can never replace the client
        // folder in Path.Combine below.
        if (Path.IsPathRooted(config.GameExecutable))
        {
            return new ClientValidationResult(
                clientRootExists,
                false,
                clientRoot,
                config.GameExecutable,
                "GameExecutable должен быть относительным путём внутри игрового клиента.");
        }

        string gameExecutablePath;
        try
        {
            gameExecutablePath = Path.GetFullPath(Path.Combine(clientRoot + Path.DirectorySeparatorChar, config.GameExecutable));
        }
        catch (Exception ex)
        {
            return new ClientValidationResult(
                clientRootExists,
                false,
                clientRoot,
                config.GameExecutable,
                "Некорректный путь к игровому EXE: " + ex.Message);
        }

        var rootPrefix = clientRoot + Path.DirectorySeparatorChar;
        // Catches relative paths that climb out, e.g. ..\other\game.exe, using the same
        // separator-terminated prefix rule as the file checker.
        if (!gameExecutablePath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return new ClientValidationResult(
                clientRootExists,
                false,
                clientRoot,
                gameExecutablePath,
                "Игровой EXE выходит за пределы папки игрового клиента.");
        }

        // Existence is checked only after the path is known to lie inside the folder.
        var gameExecutableExists = File.Exists(gameExecutablePath);

        return new ClientValidationResult(
            clientRootExists,
            gameExecutableExists,
            clientRoot,
            gameExecutablePath,
            null);
    }
}

/*
 * Builds the game's command line as space-separated tokens: trimmed base arguments, then user: and
 * pwd: tokens for an account, then rendernofocus. For example, base " -w ", user bob, password x1
 * and renderNoFocus give "-w user:bob pwd:x1 rendernofocus".
 */
namespace Launcher.Game;

public static class ElementArgumentsBuilder
{
    public static string Build(
        string baseArguments,
        GameAccountProfile? account,
        bool renderNoFocus)
    {
        var values = new List<string>();

        if (!string.IsNullOrWhiteSpace(baseArguments))
            values.Add(baseArguments.Trim());

        if (account is not null)
        {
            var hasUserName = !string.IsNullOrWhiteSpace(account.UserName);
            var hasPassword = !string.IsNullOrWhiteSpace(account.Password);
            // Login and password must both be set or both be blank; an account with both blank
            // adds no tokens.
            if (hasUserName != hasPassword)
                throw new InvalidOperationException(
                    "Для аккаунта должны быть заполнены одновременно логин и пароль либо оба поля должны быть пустыми.");

            if (hasUserName)
            {
                ValidateValue(account.UserName, "логин");
                ValidateValue(account.Password, "пароль");
                values.Add("user:" + account.UserName);
                values.Add("pwd:" + account.Password);
            }
        }

        if (renderNoFocus)
            values.Add("rendernofocus");

        return string.Join(' ', values);
    }

    /// <summary>
    /// Tokens are joined with plain spaces and never quoted, so a value with whitespace or a quote
    /// would split or break the argument and is rejected.
    /// </summary>
    private static void ValidateValue(string value, string name)
    {
        if (value.Any(char.IsWhiteSpace))
            throw new InvalidOperationException(name + " не должен содержать пробелы.");
        if (value.Contains('"'))
            throw new InvalidOperationException(name + " содержит недопустимый символ кавычки.");
    }
}

public sealed class GameAccountProfile
{
    public string Name { get; init; } = "";
    public string UserName { get; init; } = "";
    public string Password { get; init; } = "";
    public bool Enabled { get; init; } = true;
    public bool HasCredentials =>
        !string.IsNullOrWhiteSpace(UserName) && !string.IsNullOrWhiteSpace(Password);
}

namespace Launcher.UI.Services;

/// <summary>
/// Represents the configurable settings for the game client.
/// </summary>
public sealed record GameClientSettings
{
    /// <summary>
    /// Gets the overall quality level.
    /// </summary>
    public int Level { get; set; } = 3;

    /// <summary>
    /// Gets the sight level for rendering.
    /// </summary>
    public int Sight { get; set; } = 3;

    /// <summary>
    /// Gets the water effect level.
    /// </summary>
    public int WaterEffect { get; set; } = 1;

    /// <summary>
    /// Gets the simple terrain level.
    /// </summary>
    public int SimpleTerrain { get; set; } = 0;

    /// <summary>
    /// Gets the tree detail level.
    /// </summary>
    public int TreeDetail { get; set; } = 3;

    /// <summary>
    /// Gets the grass detail level.
    /// </summary>
    public int GrassDetail { get; set; } = 3;

    /// <summary>
    /// Gets the cloud detail level.
    /// </summary>
    public int CloudDetail { get; set; } = 3;

    /// <summary>
    /// Gets the shadow level.
    /// </summary>
    public int Shadow { get; set; } = 1;

    /// <summary>
    /// Gets the mipmap bias level.
    /// </summary>
    public int MipMapBias { get; set; } = 1;

    /// <summary>
    /// Gets the full glow level.
    /// </summary>
    public int FullGlow { get; set; } = 1;

    /// <summary>
    /// Gets the space warp level.
    /// </summary>
    public int SpaceWarp { get; set; } = 1;

    /// <summary>
    /// Gets the sun flare level.
    /// </summary>
    public int SunFlare { get; set; } = 1;

    /// <summary>
    /// Gets the advanced water level.
    /// </summary>
    public int AdvancedWaterUD { get; set; } = 1;

    /// <summary>
    /// Gets the render width.
    /// </summary>
    public int RenderWid { get; set; } = 1920;

    /// <summary>
    /// Gets the render height.
    /// </summary>
    public int RenderHei { get; set; } = 1080;

    /// <summary>
    /// Gets the texture detail level.
    /// </summary>
    public int TexDetail { get; set; } = 1;

    /// <summary>
    /// Gets the sound quality level.
    /// </summary>
    public int SoundQuality { get; set; } = 0;

    /// <summary>
    /// Gets the full screen mode.
    /// </summary>
    public int FullScreen { get; set; } = 0;

    /// <summary>
    /// Gets the wide screen mode.
    /// </summary>
    public int WideScreen { get; set; } = 0;

    /// <summary>
    /// Gets the scale UI level.
    /// </summary>
    public int ScaleUI { get; set; } = 0;

    /// <summary>
    /// Gets the vertical sync level.
    /// </summary>
    public int VerticalSync { get; set; } = 0;

    /// <summary>
    /// Gets the gamma level.
    /// </summary>
    public int Gamma { get; set; } = 41;

    /// <summary>
    /// Gets the high poly level.
    /// </summary>
    public int HighPoly { get; set; } = 1;

    /// <summary>
    /// Gets the sound volume level.
    /// </summary>
    public int SoundVol { get; set; } = 100;

    /// <summary>
    /// Gets the music volume level.
    /// </summary>
    public int MusicVol { get; set; } = 100;

    /// <summary>
    /// Gets the NPC voice volume level.
    /// </summary>
    public int NpcVoiceVol { get; set; } = 100;

    /// <summary>
    /// Gets the theme level.
    /// </summary>
    public int Theme { get; set; } = 0;

    /// <summary>
    /// Gets the exclude host level.
    /// </summary>
    public int ExcludeHost { get; set; } = 0;

    /// <summary>
    /// Gets the hide player cast level.
    /// </summary>
    public int HidePlayerCast { get; set; } = 0;

    /// <summary>
    /// Gets the hide NPC cast level.
    /// </summary>
    public int HideNPCCast { get; set; } = 0;

    /// <summary>
    /// Gets the hide player attack level.
    /// </summary>
    public int HidePlayerAttack { get; set; } = 0;

    /// <summary>
    /// Gets the hide NPC attack level.
    /// </summary>
    public int HideNPCAttack { get; set; } = 0;

    /// <summary>
    /// Gets the hide player fly level.
    /// </summary>
    public int HidePlayerFly { get; set; } = 0;

    /// <summary>
    /// Gets the hide NPC fly level.
    /// </summary>
    public int HideNPCFly { get; set; } = 0;

    /// <summary>
    /// Gets the hide player hit level.
    /// </summary>
    public int HidePlayerHit { get; set; } = 0;

    /// <summary>
    /// Gets the hide NPC hit level.
    /// </summary>
    public int HideNPCHit { get; set; } = 0;

    /// <summary>
    /// Gets the hide player state level.
    /// </summary>
    public int HidePlayerState { get; set; } = 0;

    /// <summary>
    /// Gets the hide NPC state level.
    /// </summary>
    public int HideNPCState { get; set; } = 0;

    /// <summary>
    /// Gets the auto model simplify level.
    /// </summary>
    public int AutoModelSimplify { get; set; } = 0;

    /// <summary>
    /// Gets the select special level.
    /// </summary>
    public int SelectSpecial { get; set; } = 1;

    /// <summary>
    /// Gets the simplify mode level.
    /// </summary>
    public int SimplifyMode { get; set; } = 0;

    /// <summary>
    /// Gets the fight GFx set level.
    /// </summary>
    public int FightGFxSet { get; set; } = 0;
}

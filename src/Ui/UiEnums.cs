/*
 * Declares the UI's dictating stages, habit trends, a settings focus target, and the surface
 * regions a hit can land on.
 */
namespace NorneVik.Ui;

public enum DictatingStage
{
    Talking,
    Transcribing,
    Landed,
    Tip,
}

public enum HabitTrend
{
    New,
    Falling,
    Steady,
    Rising,
}

public enum SettingsFocus
{
    SpokenLanguages,
}

public enum SurfaceHit
{
    None,
    Mic,
    Translate,
    Cancel,
    Confirm,
    StatusClose,
    Celebration,
    Glass,
}

namespace NorneVik.Ui;

public enum CoachTab
{
    Overview,
    Levels,
    Habits,
    Words,
    Tips,
}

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

public enum MainTab
{
    Home,
    Coach,
    Dictionary,
    Style,
    Transforms,
}

public enum PressRole
{
    Button,
    Link,
    CheckBox,
    RadioButton,
}

public enum SettingsFocus
{
    SpokenLanguages,
}

public enum SettingsSection
{
    General,
    System,
    Coach,
    Shortcuts,
    Experimental,
    Account,
    Plans,
    Privacy,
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

public enum WindowOverlay
{
    Settings,
    Feedback,
    Code,
    StyleGuide,
    Transform,
    FirstDoor,
}

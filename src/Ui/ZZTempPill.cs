// TEMPORARY declaration shells so the build reaches method bodies; the pill helper replaces each with its real file and deletes this file.
namespace NorneVik.Ui { public class BottomSurfaceView{} public class TranslatedCard{} public class PillWindow{} }

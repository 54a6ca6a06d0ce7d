/*
 * Holds constant type sizes for the chat view's title, empty state, questions and answers.
 */
namespace NorneVik.Ui;

static class ChatType
{
    public const double Title = 12;
    public const double Empty = 14;
    public const double Question = 14;
    public const double Answer = 15;
}

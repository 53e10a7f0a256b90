/*
 * Each read of Yellow or Red creates an instance that records the current console colour and
 * switches to the new one. Dispose puts the recorded colour back, so nested uses unwind in order.
 */
namespace ATFRevitRCEHost
{
    /// <summary>
    /// Sets the console's text colour until disposed: <c>using (TextColor.Yellow) { ... }</c>.
    /// </summary>
    internal sealed class TextColor : IDisposable
    {
        private readonly ConsoleColor m_oldColor;

        private TextColor(ConsoleColor color)
        {
            m_oldColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
        }

        /// <summary>
        /// The colour changes as soon as the property is read, so a read that is never disposed
        /// leaves the colour changed.
        /// </summary>
        public static TextColor Yellow => new(ConsoleColor.Yellow);

        public static TextColor Red => new(ConsoleColor.Red);

        public void Dispose()
        {
            Console.ForegroundColor = m_oldColor;
        }
    }
}

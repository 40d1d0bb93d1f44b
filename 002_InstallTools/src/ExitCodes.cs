/*
 * Process exit codes. EXIT_TRUE and EXIT_OK are both 0, while a negative check result (3) stays
 * distinct from an error (1) and from a parsing failure (2).
 */
namespace InstallTools
{
    class ExitCodes
    {
        public static readonly int EXIT_TRUE = 0;
        public static readonly int EXIT_OK = 0;
        public static readonly int EXIT_ERROR = 1;
        public static readonly int EXIT_COMMAND_LINE_PARSING_ERROR = 2;
        public static readonly int EXIT_FALSE = 3;
    }
}

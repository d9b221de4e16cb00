/*
 * Console helpers that read a line and keep asking until the input is valid. Each rejected entry
 * is wiped with ClearLine, so the user retypes on the same row.
 */
namespace Belsarel.VI.App.Common.CliComponents.Utils
{
    using System.Diagnostics.CodeAnalysis;

    public static class CliUtils
    {
        /// <summary>
        /// Expects the cursor on the row after the rejected input, as ReadLine leaves it. It moves
        /// up one row, overwrites it with BufferWidth spaces and sets the column back to 0.
        /// </summary>
        public static void ClearLine()
        {
            Console.SetCursorPosition(0, Console.CursorTop - 1);
            Console.Write(new string(' ', Console.BufferWidth));
            Console.SetCursorPosition(0, Console.CursorTop);
        }

        /// <summary>
        /// Backspace, space, backspace overwrites the last echoed character and steps back over it.
        /// </summary>
        public static void ClearInvalidInput() => Console.Write("\b \b");

        /// <summary>
        /// Both limits are optional and inclusive. With limits 1 and 5, input 7 or abc is wiped and
        /// asked for again, while 3 is returned. End of input throws EndOfStreamException.
        /// </summary>
        public static int GetIntInput(int? lowerLimit = null, int? upperLimit = null)
        {
            int? result = null;

            while (result == null)
            {
                if (Int32.TryParse(Console.ReadLine() ?? throw new EndOfStreamException(), out var num))
                {
                    if (upperLimit != null && num > upperLimit)
                    {
                        CliUtils.ClearLine();
                        continue;
                    }
                    else if (lowerLimit != null && num < lowerLimit)
                    {
                        CliUtils.ClearLine();
                        continue;
                    }
                    else result = num;
                }
                else CliUtils.ClearLine();
            }

            return result.Value;
        }

        public static string GetValidDirectory()
        {
            string result = string.Empty;

            while (string.IsNullOrEmpty(result))
            {
                string dirInput = Console.ReadLine() ?? throw new EndOfStreamException();
                // All double quotes are stripped, so a pasted "C:\My Dir" is checked as C:\My Dir.
                dirInput = dirInput.Replace("\"", "");

                if (string.IsNullOrEmpty(dirInput))
                {
                    CliUtils.ClearLine();
                    continue;
                }

                if (Directory.Exists(dirInput)) result = dirInput;
                else CliUtils.ClearLine();
            }

            return result;
        }

        /// <summary>
        /// Reads once without retrying, and missing input counts as empty. Returns false for empty
        /// input or when Path.GetFullPath throws; otherwise it returns true with the full path,
        /// which need not exist.
        /// </summary>
        public static bool IsValidFilePath([NotNullWhen(true)] out string? value)
        {
            string input = Console.ReadLine() ?? string.Empty;
            value = null;

            if (string.IsNullOrEmpty(input))
            {
                return false;
            }

            try
            {
                input = Path.GetFullPath(input);
            }
            catch
            {
                return false;
            }

            value = input;

            return true;
        }

        public static string GetValidFileOfType(string ext = ".json")
        {
            string result = string.Empty;

            while (string.IsNullOrEmpty(result))
            {
                string fileInput = Console.ReadLine() ?? throw new EndOfStreamException();
                fileInput = fileInput.Replace("\"", "");

                if (string.IsNullOrEmpty(fileInput))
                {
                    CliUtils.ClearLine();
                    continue;
                }

                // The extension check ignores case, and ext must include the dot because
                // Path.GetExtension returns it. For example, data.JSON passes for .json.
                if (File.Exists(fileInput) && string.Equals(Path.GetExtension(fileInput), ext, StringComparison.OrdinalIgnoreCase)) result = fileInput;
                else CliUtils.ClearLine();
            }

            return result;
        }
    }
}

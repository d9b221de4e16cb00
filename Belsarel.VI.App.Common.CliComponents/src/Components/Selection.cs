/*
 * Shows a single-choice console menu and returns the option that is highlighted when Enter is
 * pressed. DisplayMenu stores the marker characters in static fields and draws the list. After
 * each arrow key it redraws through RenderMenu, which first erases the previous drawing with
 * ClearLines.
 */
namespace Belsarel.VI.App.Common.CliComponents.Components
{
    using Belsarel.VI.App.Common.CliComponents.Utils;

    public class SelectionOption
    {
        public string Name { get; }

        public bool IsCancel { get; }

        public SelectionOption(string name, bool isCancel = false)
        {
            this.Name = name;
            this.IsCancel = isCancel;
        }
    }

    public class Selection
    {
        private static string selectedChar = string.Empty;
        private static string unselectedChar = string.Empty;

        /// <summary>
        /// options must hold at least one entry, because options[0] is drawn before any key is
        /// read.
        /// </summary>
        public static SelectionOption DisplayMenu(
            List<SelectionOption> options,
            string selectedCharacter = "●",
            string unselectedCharacter = "○")
        {
            int selectedIndex = 0;
            selectedChar = selectedCharacter;
            unselectedChar = unselectedCharacter;

            RenderMenu(options, options[selectedIndex]);

            ConsoleKeyInfo key;
            do
            {
                // ReadKey echoes the key; any key other than the arrows and Enter is wiped by
                // ClearInvalidInput.
                key = Console.ReadKey();

                switch (key.Key)
                {
                    case ConsoleKey.DownArrow:
                    {
                        if (selectedIndex + 1 < options.Count)
                        {
                            selectedIndex++;
                            RenderMenu(options, options[selectedIndex], true);
                        }
                    } break;

                    case ConsoleKey.UpArrow:
                    {
                        if (selectedIndex - 1 >= 0)
                        {
                            selectedIndex--;
                            RenderMenu(options, options[selectedIndex], true);
                        }
                    } break;

                    case ConsoleKey.Enter:
                    {
                        // Enter erases the menu and ends the loop, and selectedIndex still points
                        // at the option that is returned.
                        ClearLines(options.Count);
                    } break;

                    default:
                    {
                        CliUtils.ClearInvalidInput();
                    } break;
                }
            } while (key.Key != ConsoleKey.Enter);

            return options[selectedIndex];
        }

        private static void ClearLines(int linesToClear)
        {
            // Blanks the rows just above the cursor, capped at the cursor row, and leaves the
            // cursor on the first cleared row so the next draw overwrites the old one.
            if (Console.CursorTop < linesToClear)
            {
                linesToClear = Console.CursorTop;
            }

            int row = Console.CursorTop;

            for (int i = 0; i < linesToClear; i++)
            {
                Console.SetCursorPosition(0, row - (linesToClear - i));
                Console.Write(new string(' ', Console.BufferWidth));
            }

            Console.SetCursorPosition(0, row - linesToClear);
        }

        private static void RenderMenu(List<SelectionOption> options, SelectionOption selectedOption, bool isRewrite = false)
        {
            if (isRewrite)
            {
                ClearLines(options.Count);
            }

            foreach (var option in options)
            {
                // Here the filled marker shows the current highlight rather than a chosen set;
                // options are compared by reference.
                if (option == selectedOption)
                {
                    Console.Write(selectedChar + " ");
                }
                else
                {
                    Console.Write(unselectedChar + " ");
                }

                Console.WriteLine(option.Name);
            }
        }
    }
}

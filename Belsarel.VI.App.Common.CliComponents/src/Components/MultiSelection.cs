/*
 * Shows an interactive checkbox menu in the console and returns the options the user ticked.
 * DisplayMenu stores the marker characters and indent in static fields and draws the list. It then
 * reads keys until Enter: arrows move the highlight and Spacebar toggles the highlighted option.
 * After each change, RenderMenu redraws the list in place, first calling ClearLines to erase the
 * previous drawing. An option flagged IsSelectAll works as a master toggle, is kept in step with
 * the others and is left out of the result.
 */
namespace Belsarel.VI.App.Common.CliComponents.Components
{
    using Belsarel.VI.App.Common.CliComponents.Utils;

    public class MultiSelectionOption
    {
        public string Name { get; }

        public object? Value { get; }

        /// <summary>
        /// When true, toggling this option selects or clears the whole list, and RenderMenu draws
        /// it without the indent given to the other options.
        /// </summary>
        public bool IsSelectAll { get; }

        public MultiSelectionOption(string name, object? value = null, bool isSelectAll = false)
        {
            this.Name = name;
            this.Value = value;
            this.IsSelectAll = isSelectAll;
        }
    }

    public class MultiSelection
    {
        /// <summary>
        /// Static so RenderMenu can read them; each DisplayMenu call overwrites them before its
        /// first draw.
        /// </summary>
        private static string selectedChar = string.Empty;
        private static string unselectedChar = string.Empty;
        private static string highlightedChar = string.Empty;
        private static string selectAllIndent = string.Empty;

        /// <summary>
        /// options must hold at least one entry, because options[0] is drawn before any key is
        /// read.
        /// </summary>
        public static List<MultiSelectionOption> DisplayMenu(
            List<MultiSelectionOption> options,
            string selectedCharacter = "■",
            string unselectedCharacter = "□",
            string highlightedCharacter = ">",
            int indentSize = 0)
        {
            int selectedIndex = 0;
            var selectedOptions = new List<MultiSelectionOption>();

            selectedChar = selectedCharacter;
            unselectedChar = unselectedCharacter;
            highlightedChar = highlightedCharacter;
            selectAllIndent = string.Empty;

            if (selectAllIndent.Length == 0)
            {
                for (int i = 0; i < indentSize; i++)
                {
                    selectAllIndent += " ";
                }
            }

            RenderMenu(options, options[selectedIndex], selectedOptions);

            ConsoleKeyInfo key;
            do
            {
                // ReadKey echoes the pressed key, which is why the default branch erases keys it
                // does not handle.
                key = Console.ReadKey();

                switch (key.Key)
                {
                    case ConsoleKey.DownArrow:
                    {
                        // The highlight stops at either end of the list, with no wrap-around and
                        // no redraw.
                        if (selectedIndex + 1 < options.Count)
                        {
                            selectedIndex++;
                            RenderMenu(options, options[selectedIndex], selectedOptions, true);
                        }
                    } break;

                    case ConsoleKey.UpArrow:
                    {
                        if (selectedIndex - 1 >= 0)
                        {
                            selectedIndex--;
                            RenderMenu(options, options[selectedIndex], selectedOptions, true);
                        }
                    } break;

                    case ConsoleKey.None:
                    case ConsoleKey.Spacebar:
                    {
                        // If select-all is already ticked, everything is cleared; otherwise every
                        // option, select-all included, is ticked.
                        if (options[selectedIndex].IsSelectAll)
                        {
                            if (selectedOptions.Contains(options[selectedIndex]))
                            {
                                selectedOptions.Clear();
                            }
                            else
                            {
                                selectedOptions.Clear();
                                foreach (var option in options)
                                    selectedOptions.Add(option);
                            }
                        }
                        else
                        {
                            // Remove returns false when the option was not ticked, so this toggles
                            // it. New ticks are appended, so the result follows toggle order
                            // rather than menu order.
                            if (!selectedOptions.Remove(options[selectedIndex]))
                                selectedOptions.Add(options[selectedIndex]);

                            var selectAll = options.FirstOrDefault(option => option.IsSelectAll);
                            if (selectAll != null)
                            {
                                // Select-all is worked out again after every toggle and is put
                                // back only when the count equals options.Count - 1. Example: with
                                // select-all plus three options, ticking the third gives 3 == 4 -
                                // 1, so select-all is ticked too.
                                selectedOptions.Remove(selectAll);
                                if (selectedOptions.Count == (options.Count - 1))
                                    selectedOptions.Add(selectAll);
                            }
                        }

                        RenderMenu(options, options[selectedIndex], selectedOptions, true);
                    } break;

                    case ConsoleKey.Enter:
                    {
                        // Erases the menu before the loop ends, leaving the cursor where the menu
                        // began.
                        ClearLines(options.Count);
                    } break;

                    default:
                    {
                        CliUtils.ClearInvalidInput();
                    } break;
                }
            } while (key.Key != ConsoleKey.Enter);

            return selectedOptions.Where(o => !o.IsSelectAll).ToList();
        }

        private static void ClearLines(int linesToClear)
        {
            // Capping at the cursor row keeps the target row from going above row 0.
            if (Console.CursorTop < linesToClear)
            {
                linesToClear = Console.CursorTop;
            }

            int row = Console.CursorTop;

            // Blanks the rows just above the cursor, top to bottom, then parks the cursor on the
            // first of them so the next draw reuses that space. Example: cursor on row 10 with 4
            // lines clears rows 6 to 9 and ends on row 6.
            for (int i = 0; i < linesToClear; i++)
            {
                Console.SetCursorPosition(0, row - (linesToClear - i));
                Console.Write(new string(' ', Console.BufferWidth));
            }

            Console.SetCursorPosition(0, row - linesToClear);
        }

        private static void RenderMenu(
            List<MultiSelectionOption> options,
            MultiSelectionOption index,
            List<MultiSelectionOption> selectedOptions,
            bool isRewrite = false)
        {
            if (isRewrite)
            {
                ClearLines(options.Count);
            }

            foreach (var option in options)
            {
                string indent = option.IsSelectAll ? string.Empty : selectAllIndent;
                // Matches by reference, since MultiSelectionOption defines no equality. With
                // indentSize 2, a highlighted ticked line reads "  > ■ Name".
                string direction = index == option ? highlightedChar : " ";

                if (selectedOptions.Contains(option))
                {
                    Console.Write($"{indent}{direction} {selectedChar} ");
                }
                else
                {
                    Console.Write($"{indent}{direction} {unselectedChar} ");
                }

                Console.WriteLine(option.Name);
            }
        }
    }
}

/*
 * An on-screen keyboard that runs as a Game: each Update first applies this tick's button presses,
 * then redraws the whole screen. Focus is either a cell of a 10-column grid built from
 * availableChars or one of three top buttons (OK, Cancel, case toggle); selectedTopButton being
 * None means the grid has focus. Button1 presses the focused item, Button2 deletes the last
 * character, and Button3 cancels. ShowDialog stores a callback and sets DialogActive, and OK or
 * cancel answer it once through Answer, which clears DialogActive.
 */
namespace GamePiZero.Core;

public class VirtualKeyboard : Game
{
    /// <summary>
    /// Used only to size the preview box: 240 - 8 gives a 232 px wide bar.
    /// </summary>
    private const int SCREEN_W = 240;

    private const int GRID_COLS = 10;

    /// <summary>
    /// Cell pitch; cells are filled 2 px smaller (20x30), which leaves the gap between them. CELL_W
    /// also serves as the preview box height.
    /// </summary>
    private const int CELL_W = 22;
    private const int CELL_H = 32;

    /// <summary>
    /// The 47 characters fill rows 0 to 4, with 7 cells in the last row; row 4 starts at y = 62 + 4
    /// * 32 = 190, and the right edge is 10 + 9 * 22 + 20 = 228.
    /// </summary>
    private const int GRID_X = 10;
    private const int GRID_Y = 62;

    private const int TOP_Y = 6;
    private const int BUTTON_Y = 36;

    /// <summary>
    /// With BUTTON_W 66 the buttons span 10-76, 86-152 and 162-228, with 10 px gaps.
    /// </summary>
    private const int SUBMIT_X = 10;
    private const int CANCEL_X = 86;
    private const int CASE_X = 162;

    private const int BUTTON_W = 66;
    private const int BUTTON_H = 18;

    /// <summary>
    /// The character order is the grid layout: index i sits at column i % 10, row i / 10.
    /// ToggleCase rewrites this string in place.
    /// </summary>
    private string availableChars = "0123456789abcdefghijklmnopqrstuvwxyz.,:;!? +-*/";

    private GameFont? font;

    /// <summary>
    /// Index into availableChars. It is kept while a top button has focus, so Down returns to the
    /// same cell.
    /// </summary>
    private int selectedIndex;

    private bool upperCase;

    private enum TopButton
    {
        None,
        Submit,
        Cancel,
        Case
    }

    private TopButton selectedTopButton;

    public string Value { get; set; } = string.Empty;

    public bool DialogActive { get; set; }

    /// <summary>
    /// Null when no dialog is waiting for an answer.
    /// </summary>
    private Action<string?>? _callback;

    /// <summary>
    /// The callback is answered once, with the value on OK or null on cancel.
    /// </summary>
    public void ShowDialog(Action<string?> callback)
    {
        _callback = callback;
        DialogActive = true;
    }

    public override void Load(GamePiZero context)
    {
        font = context.Font;

        selectedIndex = 0;
        selectedTopButton = TopButton.None;
        upperCase = false;
    }

    public override void Unload(GamePiZero context)
    {
        font = null;
    }

    public override void Update(GamePiZero context)
    {
        // Input runs before drawing, so the frame already shows this tick's changes.
        HandleInput(context);

        Draw(context);
    }

    protected virtual void OnSubmit()
    {
        Answer(Value);
    }

    protected virtual void OnCancel()
    {
        Answer(null);
    }

    /// <summary>
    /// The callback is dropped before it runs, so a later OK or cancel cannot answer it again.
    /// </summary>
    private void Answer(string? value)
    {
        Action<string?>? callback = _callback;
        _callback = null;
        callback?.Invoke(value);
        DialogActive = false;
    }

    private void HandleInput(GamePiZero context)
    {
        // The four directions are checked independently in this order. If Up and Down arrive in
        // the same tick on row 0, Up selects OK and Down then puts focus back on the grid.
        if (context.Input_Left.Down)
        {
            if (selectedTopButton != TopButton.None)
            {
                MoveTopLeft();
            }
            else if (selectedIndex > 0)
            {
                // Movement is linear, so Left from index 10 (row 1, column 0) goes to 9 at the end
                // of row 0. It stops at 0.
                selectedIndex--;
            }
        }

        if (context.Input_Right.Down)
        {
            if (selectedTopButton != TopButton.None)
            {
                MoveTopRight();
            }
            else if (selectedIndex < availableChars.Length - 1)
            {
                // Stops at the last character, index 46.
                selectedIndex++;
            }
        }

        if (context.Input_Up.Down &&
            selectedTopButton == TopButton.None)
        {
            // Any cell in row 0 (indices 0-9) moves focus to OK, whatever its column.
            if (selectedIndex / GRID_COLS == 0)
            {
                selectedTopButton = TopButton.Submit;
            }
            else
            {
                // Example: 23 (row 2) becomes 13 (row 1).
                selectedIndex -= GRID_COLS;
            }
        }

        if (context.Input_Down.Down)
        {
            if (selectedTopButton != TopButton.None)
            {
                selectedTopButton = TopButton.None;
            }
            else if (selectedIndex + GRID_COLS < availableChars.Length)
            {
                selectedIndex += GRID_COLS;
            }
        }

        // Button1 is handled before Button2, so pressing both in one tick types a character and
        // then deletes it.
        if (context.Input_Button1.Down)
        {
            PressSelected();
        }

        if (context.Input_Button2.Down)
        {
            Backspace();
        }

        // Cancel works whatever has focus, including the grid.
        if (context.Input_Button3.Down)
        {
            OnCancel();
        }
    }

    /// <summary>
    /// There is no wrap-around: OK is the left end and the case button is the right end.
    /// </summary>
    private void MoveTopLeft()
    {
        if (selectedTopButton == TopButton.Cancel)
        {
            selectedTopButton = TopButton.Submit;
        }
        else if (selectedTopButton == TopButton.Case)
        {
            selectedTopButton = TopButton.Cancel;
        }
    }

    private void MoveTopRight()
    {
        if (selectedTopButton == TopButton.Submit)
        {
            selectedTopButton = TopButton.Cancel;
        }
        else if (selectedTopButton == TopButton.Cancel)
        {
            selectedTopButton = TopButton.Case;
        }
    }

    /// <summary>
    /// OK and Cancel end the dialog; the case button only switches the letters. Otherwise the
    /// focused grid character is appended.
    /// </summary>
    private void PressSelected()
    {
        if (selectedTopButton == TopButton.Submit)
        {
            OnSubmit();
            return;
        }

        if (selectedTopButton == TopButton.Cancel)
        {
            OnCancel();
            return;
        }

        if (selectedTopButton == TopButton.Case)
        {
            ToggleCase();
            return;
        }

        char c = GetChar(selectedIndex);

        Value += c;
    }

    private void Backspace()
    {
        if (Value.Length > 0)
        {
            // Drops the last character, for example "ab" becomes "a"; an empty Value is left as it
            // is.
            Value = Value[..^1];
        }
    }

    /// <summary>
    /// Only letters change case, so every index keeps its symbol and selectedIndex stays on the
    /// same key.
    /// </summary>
    private void ToggleCase()
    {
        upperCase = !upperCase;

        if (upperCase)
        {
            availableChars = availableChars.ToUpper();
        }
        else
        {
            availableChars = availableChars.ToLower();
        }
    }

    private char GetChar(int index)
    {
        if (index < 0 || index >= availableChars.Length)
        {
            // Out-of-range indices produce a space.
            return ' ';
        }

        return availableChars[index];
    }

    private void Draw(GamePiZero context)
    {
        context.ClearBuffer(GameColors.PURPLE);

        DrawPreview(context);

        DrawTopButtons(context);

        DrawGrid(context);
    }

    private void DrawPreview(GamePiZero context)
    {
        // Clears the preview box at 4,6, 232 wide and CELL_W (22) high.
        context.FillRectangle(4, 6, SCREEN_W - 8, CELL_W, GameColors.BLACK);

        if (font is not null)
        {
            string text = Value;

            // Shows only the last 28 characters, so the end where typing happens stays visible. A
            // 30-character value shows characters 2 to 29.
            if (text.Length > 28)
            {
                text = text[^28..];
            }

            font.DrawText(context, text, 8, 12, 1);
        }
    }

    private void DrawTopButtons(GamePiZero context)
    {
        DrawButton(context, SUBMIT_X, BUTTON_Y, "OK", selectedTopButton == TopButton.Submit);

        DrawButton(context, CANCEL_X, BUTTON_Y, "CANCEL", selectedTopButton == TopButton.Cancel);

        // The label names the case the button will switch to.
        DrawButton(context, CASE_X, BUTTON_Y, upperCase ? "LOWER" : "UPPER", selectedTopButton == TopButton.Case);
    }

    private void DrawButton(GamePiZero context, int x, int y, string text, bool selected)
    {
        context.FillRectangle(x, y, BUTTON_W, BUTTON_H, selected ? GameColors.GREEN : GameColors.BLACK);

        if (font is not null)
        {
            font.DrawText(context, text, x + 5, y + 5, 1);
        }
    }

    private void DrawGrid(GamePiZero context)
    {
        for (int i = 0; i < availableChars.Length; i++)
        {
            int col = i % GRID_COLS;
            int row = i / GRID_COLS;

            int x = GRID_X + col * CELL_W;
            int y = GRID_Y + row * CELL_H;

            // The grid highlight is hidden while a top button has focus, so only one item is
            // highlighted at a time.
            bool selected =
                selectedTopButton == TopButton.None &&
                i == selectedIndex;

            context.FillRectangle(x, y, CELL_W - 2, CELL_H - 2, selected ? GameColors.GOLD : GameColors.BLACK);

            if (font is not null)
            {
                string chr = GetChar(i).ToString();

                // A space would be invisible in its cell, so it is drawn as "_".
                if (chr == " ")
                {
                    chr = "_";
                }

                font.DrawText(context, chr, x + 7, y + 5, 1);
            }
        }
    }
}

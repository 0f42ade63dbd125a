/*
 * Tracks the active dashboard screen index, which changes either by manual cycling or by rule
 * switches that stack up and later unwind. Every change goes through SetActive, which raises
 * ScreenChanged only when the index actually differs.
 */
namespace SimOs.Core.Dashboard.Screens;

public class ScreenManager
{
    private int _manualIndex;

    private readonly Stack<int> _ruleStack = new();

    public int ActiveScreenIndex => _activeIndex;

    private int _activeIndex;

    public event Action<int>? ScreenChanged;

    public void CycleNext(int screenCount)
    {
        if (screenCount <= 1)
        {
            return;
        }

        // A manual move discards pending rule switches, so a later ClearRuleSwitch cannot jump
        // back past it.
        _ruleStack.Clear();
        _manualIndex = (_activeIndex + 1) % screenCount;
        SetActive(_manualIndex);
    }

    public void CyclePrevious(int screenCount)
    {
        if (screenCount <= 1)
        {
            return;
        }

        _ruleStack.Clear();
        // Adding screenCount keeps the operand non-negative: from index 0 with 3 screens this
        // gives (0 - 1 + 3) % 3 = 2.
        _manualIndex = (_activeIndex - 1 + screenCount) % screenCount;
        SetActive(_manualIndex);
    }

    public void ApplyRuleSwitch(int targetIndex, int screenCount)
    {
        if (targetIndex < 0 || targetIndex >= screenCount)
        {
            return;
        }

        // The current index is pushed even when it equals the target, so each apply needs a
        // matching clear to unwind.
        _ruleStack.Push(_activeIndex);
        SetActive(targetIndex);
    }

    public void ClearRuleSwitch()
    {
        if (_ruleStack.Count > 0)
        {
            var previous = _ruleStack.Pop();
            SetActive(previous);
        }
    }

    public void Reset()
    {
        _ruleStack.Clear();
        _manualIndex = 0;
        SetActive(0);
    }

    private void SetActive(int index)
    {
        if (_activeIndex == index)
        {
            return;
        }

        _activeIndex = index;
        ScreenChanged?.Invoke(index);
    }
}

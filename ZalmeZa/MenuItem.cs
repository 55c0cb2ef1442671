/*
 * Menu entry that holds an icon enum value and text, and runs its action on Execute if one was
 * given.
 */
using System;

public class ActionMenuItem : IMenuItem
{
    readonly Enum icon;
    readonly string swa;
    readonly Action ydb2;

    public Enum Icon { get { return icon; } }
    public string Text { get { return swa; } }
    public ActionMenuItem(Enum icon, string text, Action selected)
    {
        this.icon = icon;
        swa = text;
        ydb2 = selected;
    }
    public void Execute()
    {
        ydb2?.Invoke();
    }
}

/*
 * Holds the groups an Outlook import assigns to activities: category groups plus one current
 * default group, and maps Outlook category color indexes to colors. The importer fills the list
 * with category groups, then calls SetDefaultGroup once per calendar before GetGroup resolves each
 * item's category string. GetGroup throws if no default has been set.
 */
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookGroups : List<Group>
{
    /// <summary>
    /// Starts as null and changes only through SetDefaultGroup.
    /// </summary>
    public Group DefaultGroup { get; private set; }

    /// <summary>
    /// Keeps one default in the list by removing the previous one before adding the new one. On the
    /// first call DefaultGroup is null, so there is nothing of it to remove.
    /// </summary>
    public void SetDefaultGroup(Group defaultGroup)
    {
        if (Contains(DefaultGroup))
        {
            Remove(DefaultGroup);
        }
        DefaultGroup = defaultGroup;
        Add(DefaultGroup);
    }

    /// <summary>
    /// Indexes 0 through 25 each map to a fixed RGB value. Any other index throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
        switch (outlookColor)
        {
            case 0:
                return ColorHelper.RgbValuesToColor(174, 239, 215);
            case 1:
                return ColorHelper.RgbValuesToColor(176, 218, 220);
            case 2:
                return ColorHelper.RgbValuesToColor(218, 201, 169);
            case 3:
                return ColorHelper.RgbValuesToColor(213, 151, 174);
            case 4:
                return ColorHelper.RgbValuesToColor(218, 144, 145);
            case 5:
                return ColorHelper.RgbValuesToColor(241, 164, 147);
            case 6:
                return ColorHelper.RgbValuesToColor(250, 157, 117);
            case 7:
                return ColorHelper.RgbValuesToColor(226, 183, 102);
            case 8:
                return ColorHelper.RgbValuesToColor(229, 213, 0);
            case 9:
                return ColorHelper.RgbValuesToColor(193, 213, 0);
            case 10:
                return ColorHelper.RgbValuesToColor(149, 217, 152);
            case 11:
                return ColorHelper.RgbValuesToColor(164, 230, 117);
            case 12:
                return ColorHelper.RgbValuesToColor(110, 189, 192);
            case 13:
                return ColorHelper.RgbValuesToColor(104, 104, 104);
            case 14:
                return ColorHelper.RgbValuesToColor(169, 169, 169);
            case 15:
                return ColorHelper.RgbValuesToColor(196, 196, 196);
            case 16:
                return ColorHelper.RgbValuesToColor(239, 172, 172);
            case 17:
                return ColorHelper.RgbValuesToColor(196, 215, 154);
            case 18:
                return ColorHelper.RgbValuesToColor(144, 224, 227);
            case 19:
                return ColorHelper.RgbValuesToColor(217, 215, 80);
            case 20:
                return ColorHelper.RgbValuesToColor(213, 232, 212);
            case 21:
                return ColorHelper.RgbValuesToColor(234, 191, 145);
            case 22:
                return ColorHelper.RgbValuesToColor(238, 163, 90);
            case 23:
                return ColorHelper.RgbValuesToColor(255, 145, 25);
            case 24:
                return ColorHelper.RgbValuesToColor(208, 158, 139);
            case 25:
                return ColorHelper.RgbValuesToColor(177, 196, 75);
            default:
                throw new ArgumentOutOfRangeException("outlookColor");
        }
    }

    /// <summary>
    /// Resolution runs in this order: a missing default throws, and a null or empty string gives
    /// the default. Otherwise the first comma-separated name is trimmed and matched exactly, case
    /// included, against DisplayName. For "Red, Blue" the lookup is "Red", and "red" would not
    /// match a group named "Red", giving the default instead. The default itself is in the list, so
    /// a category equal to its name also returns it.
    /// </summary>
    public Group GetGroup(string? categories)
    {
        if (DefaultGroup == null)
        {
            throw new Exception("Default group is required");
        }
        if (string.IsNullOrEmpty(categories))
        {

            return DefaultGroup;

        }

        string categoryName = categories.Split(new char[1] { ',' })
            .First()
            .Trim();
        return this.FirstOrDefault(group => group.DisplayName == categoryName) ?? DefaultGroup;

    }
}

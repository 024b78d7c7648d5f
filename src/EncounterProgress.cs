/*
 * Counts encounters with the white and black figures, capped at 100000 each, and derives two
 * unlocks. The bell unlocks at 6 encounters in total with at least 2 of each kind, and Beyond
 * unlocks once the bell is seen and the total reaches 12. The state saves as "white,black,bell".
 * Load ignores malformed or out-of-range text and keeps BellSeen only if the loaded counts unlock
 * the bell.
 */
using System;

namespace BeyondTheWall;

public sealed class EncounterProgress
{
    public int White { get; private set; }
    public int Black { get; private set; }
    public bool BellSeen { get; private set; }
    public bool BellUnlocked => White + Black >= 6 && White >= 2 && Black >= 2;
    public bool BeyondUnlocked => BellUnlocked && BellSeen && White + Black >= 12;

    public void Notice(bool white)
    {
        if (white) White = Math.Min(100000, White + 1);
        else Black = Math.Min(100000, Black + 1);
    }

    /// <summary>
    /// Seeing the bell before it is unlocked is not recorded.
    /// </summary>
    public void NoticeBell() { if (BellUnlocked) BellSeen = true; }
    public string Save() => White + "," + Black + "," + (BellSeen ? "1" : "0");
    public void Load(string value)
    {
        string[] p = value.Trim().Split(',');
        if (p.Length != 3 || !int.TryParse(p[0], out int white) || !int.TryParse(p[1], out int black) ||
            white < 0 || black < 0 || white > 100000 || black > 100000 || (p[2] != "0" && p[2] != "1"))
            return;
        White = white; Black = black;
        BellSeen = BellUnlocked && p[2] == "1";
    }
}

/*
 * Draws a dungeon floor map and turns left clicks on it into grid destinations. It has two modes:
 * a compact minimap and an expanded full-floor view that accepts clicks. _Draw paints the panel,
 * the known tiles, the route, the map markers and the observer arrow in that order, so later
 * layers cover earlier ones. It also saves the grid-to-pixel mapping in fields. _GuiInput reads
 * those fields to convert a click back into a grid cell, so clicks only work after at least one
 * draw.
 */
using DungeonsOfDespair.GameLogic;
using System;
using System.Collections.Generic;
using Godot;

namespace DungeonsOfDespair;

public partial class DungeonMapView : Control
{
    private static readonly Color Amber = new(0.96f, 0.75f, 0.35f, 1);
    public FloorExploration? Exploration { get; set; }
    public MapMarkers Markers { get; set; } = new([], []);
    /// <summary>
    /// Consecutive entries are joined as path segments, and the last entry gets a destination dot
    /// if it is known floor.
    /// </summary>
    public IReadOnlyList<GridPosition> Route { get; set; } = [];
    /// <summary>
    /// Also sets the mouse filter, but only when _Ready runs, so changing it later does not turn
    /// click handling on or off.
    /// </summary>
    public bool Expanded { get; set; }
    public bool DottedHuntRoute { get; set; }
    /// <summary>
    /// Raised with absolute floor coordinates, already offset by the window's left/top.
    /// </summary>
    public event Action<GridPosition>? DestinationSelected;

    public override void _GuiInput(InputEvent input)
    {
        // mapCell is zero until the first _Draw, which is what blocks clicks made before the
        // geometry exists.
        if (!Expanded || input is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } click || mapCell <= 0) return;
        // Turns the pixel into fractional cell units relative to the window's top-left cell; floor
        // (not truncation) sends clicks left of or above the origin to negative indices, which the
        // bounds check below then rejects.
        Vector2 point = (click.Position - mapOrigin) / mapCell;
        int x = (int)Mathf.Floor(point.X), y = (int)Mathf.Floor(point.Y);
        if (x < 0 || y < 0 || x >= mapWidth || y >= mapHeightCells) return;
        AcceptEvent();
        DestinationSelected?.Invoke(new GridPosition(x + mapLeft, y + mapTop));
    }

    /// <summary>
    /// Snapshot of the last drawn layout, written in _Draw and read by _GuiInput.
    /// </summary>
    private Vector2 mapOrigin; private float mapCell; private int mapLeft, mapTop, mapWidth, mapHeightCells;
    public override void _Ready()
    {
        // Ignore lets clicks on the minimap pass through to controls underneath.
        MouseFilter = Expanded ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        // The cell size and origin depend on Size, so a resize must repaint.
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        if (Exploration is null) return;
        DrawStyleBox(new StyleBoxFlat
        {
            BgColor = new Color(0.025f, 0.035f, 0.045f, 0.97f),
            BorderColor = new Color(0.40f, 0.35f, 0.23f),
            BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
            CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5, CornerRadiusBottomLeft = 5, CornerRadiusBottomRight = 5,
        }, new Rect2(Vector2.Zero, Size));

        Font font = ThemeDB.FallbackFont;
        DrawString(font, new Vector2(14, 24), $"LEVEL {Exploration.Floor}  /  {(Expanded ? "EXPLORED MAP" : "MAP")}", HorizontalAlignment.Left, -1, Expanded ? 20 : 15, Amber);
        string legend = Expanded ? "Click known floor / creature to walk · M / Esc close · N ↑" : "N ↑   ·   M to expand";
        DrawString(font, new Vector2(14, Size.Y - 13), legend, HorizontalAlignment.Left, -1, Expanded ? 16 : 13, new Color(0.68f, 0.74f, 0.77f));
        if (Expanded)
        {
            DrawCircle(new Vector2(20, Size.Y - 61), 4, new Color(0.95f, 0.20f, 0.18f));
            DrawString(font, new Vector2(33, Size.Y - 56), "Live / ○ Stale", HorizontalAlignment.Left, -1, 14);
            DrawRect(new Rect2(170, Size.Y - 67, 10, 10), new Color(1, 0.47f, 0.10f));
            DrawString(font, new Vector2(190, Size.Y - 56), "Saved hazard", HorizontalAlignment.Left, -1, 14);
            DrawString(font, new Vector2(335, Size.Y - 56), "□ Ground items", HorizontalAlignment.Left, -1, 14, new Color(.85f, .55f, 1f));
            DrawString(font, new Vector2(14, Size.Y - 80), "▲ Up ladder", HorizontalAlignment.Left, -1, 14, new Color(.25f, .9f, .45f));
            DrawString(font, new Vector2(335, Size.Y - 80), "H Aid · C Contractor", HorizontalAlignment.Left, -1, 14, new Color(.35f, .75f, 1f));
            DrawString(font, new Vector2(170, Size.Y - 80), "▼ Down ladder", HorizontalAlignment.Left, -1, 14, new Color(.25f, .55f, 1f));
            DrawString(font, new Vector2(Size.X - 190, 24), $"{Exploration.Observer.Position.X}, {Exploration.Observer.Position.Y}  ·  {Exploration.Observer.Facing}", HorizontalAlignment.Left, -1, 16, Amber);
            // This swatch and the next one repeat the wall and floor colours that the grid loop
            // uses for the expanded view of floor 33.
            DrawRect(new Rect2(14, Size.Y - 46, 12, 12), Exploration.Floor == 33 ? new Color(.12f, .10f, .06f) : new Color(.51f, .55f, .58f));
            DrawString(font, new Vector2(33, Size.Y - 35), "Wall", HorizontalAlignment.Left, -1, 14);
            DrawRect(new Rect2(92, Size.Y - 46, 12, 12), Exploration.Floor == 33 ? new Color(.95f, .73f, .28f) : new Color(.20f, .32f, .36f));
            DrawString(font, new Vector2(111, Size.Y - 35), "Floor   ·   Dim = remembered   ·   Black = unknown", HorizontalAlignment.Left, -1, 14);
        }

        // The expanded view keeps extra top and bottom space free for the header and the legend
        // rows drawn above.
        float topPadding = Expanded ? 40 : 10;
        float bottomPadding = Expanded ? 110 : 10;
        float availableHeight = Size.Y - topPadding - bottomPadding;
        // The compact view shows a window of at most 16×16 cells; the expanded view shows the
        // whole floor.
        int width = Expanded ? Exploration.Width : Math.Min(16, Exploration.Width);
        int height = Expanded ? Exploration.Height : Math.Min(16, Exploration.Height);
        // Centres the window on the observer and clamps it to the map edges. For a 40-wide floor,
        // observer x=3 gives left=0, and x=38 gives clamp(30,0,24)=24. Because width never exceeds
        // Exploration.Width, the upper bound is never negative.
        int left = Math.Clamp(Exploration.Observer.Position.X - width / 2, 0, Exploration.Width - width);
        int top = Math.Clamp(Exploration.Observer.Position.Y - height / 2, 0, Exploration.Height - height);
        // Uses the largest whole-pixel cell that fits both ways, with a minimum of 1. For a
        // 300×200 compact control: min(280/16, 180/16) = min(17.5, 11.25), so the cell is 11.
        float cell = Mathf.Max(1, Mathf.Floor(Mathf.Min((Size.X - (Expanded ? 28 : 20)) / width, availableHeight / height)));
        // Centres the grid inside the free area. In the example above it gives x=(300−176)/2=62
        // and y=10+(180−176)/2=12.
        Vector2 origin = new((Size.X - cell * width) / 2, topPadding + (availableHeight - cell * height) / 2);
        bool OnMap(GridPosition p) => p.X >= left && p.X < left + width && p.Y >= top && p.Y < top + height;
        Vector2 MarkerCenter(GridPosition p) => origin + new Vector2(p.X - left + .5f, p.Y - top + .5f) * cell;
        mapOrigin = origin; mapCell = cell; mapLeft = left; mapTop = top; mapWidth = width; mapHeightCells = height;
        // The dark backing shows through wherever a tile is Unseen and skipped.
        DrawRect(new Rect2(origin, new Vector2(cell * width, cell * height)), new Color(0.009f, 0.014f, 0.02f));

        for (int y = top; y < top + height; y++)
            for (int x = left; x < left + width; x++)
            {
                GridPosition position = new(x, y);
                DiscoveredTile tile = Exploration.LayoutTileAt(position);
                if (tile == DiscoveredTile.Unseen) continue;
                bool visible = Exploration.IsVisible(position);
                // Floor 99 takes priority in the colour choice below; floor 33 only gets its own
                // palette in the expanded view.
                bool legacyDepth = Expanded && Exploration.Floor == 33;
                Color color = Exploration.Floor == 99
                    ? WarriorsPrison.Letters.Contains(position) ? new(.015f, .015f, .015f)
                    : tile == DiscoveredTile.Wall ? new(.5f, .5f, .5f) : new(.96f, .96f, .96f)
                    : legacyDepth
                    ? tile == DiscoveredTile.Wall ? new(.12f, .10f, .06f) : new(.95f, .73f, .28f)
                    : tile == DiscoveredTile.Wall ? new(.51f, .55f, .58f) : new(.2f, .32f, .36f);
                // Known but currently out-of-sight tiles are drawn darker. Floor 33's palette is
                // darkened less.
                if (!visible) color = color.Darkened(legacyDepth ? .15f : .36f);
                // A 1-pixel inset leaves gaps that outline each cell; the floor-33 and floor-99
                // styles draw cells edge to edge.
                float inset = legacyDepth || Exploration.Floor == 99 ? 0 : 1;
                Rect2 rect = new(origin + new Vector2(x - left, y - top) * cell + Vector2.One * inset, Vector2.One * (cell - 2 * inset));
                DrawRect(rect, color);
                // Adds a lighter top edge to wall cells.
                if (!legacyDepth && tile == DiscoveredTile.Wall) DrawLine(rect.Position, rect.Position + new Vector2(rect.Size.X, 0), color.Lightened(.16f));
            }

        // A segment is drawn only if both ends lie inside the window and LegalSegment accepts it,
        // so a route leaving the compact window is cut off.
        for (int i = 1; i < Route.Count; i++)
            if (OnMap(Route[i - 1]) && OnMap(Route[i]) && HuntRoutePresentation.LegalSegment(Exploration, Route[i - 1], Route[i]))
            {
                Vector2 a = MarkerCenter(Route[i - 1]), b = MarkerCenter(Route[i]);
                if (Expanded && DottedHuntRoute)
                {
                    // Places dots at t = 0, 1/n, …, (n−1)/n, leaving the segment end for the next
                    // segment. With cell 21, n=3; with small cells, n stays at 2.
                    int dots = Math.Max(2, (int)(cell / 7));
                    for (int dot = 0; dot < dots; dot++) DrawCircle(a.Lerp(b, dot / (float)dots), 1.5f, Amber);
                }
                else DrawLine(a, b, Amber, 2);
            }
        // The destination dot is shown only when the route ends on a tile known to be floor.
        if (Route.Count > 0 && OnMap(Route[^1]) && Exploration.LayoutTileAt(Route[^1]) == DiscoveredTile.Floor)
            DrawCircle(MarkerCenter(Route[^1]), Mathf.Max(2, cell * .25f), Amber);

        foreach (LadderLocation ladder in Markers.Ladders)
        if (OnMap(ladder.Position))
        {
            Vector2 center = MarkerCenter(ladder.Position);
            float radius = Mathf.Max(3, cell * .36f);
            // A smaller destination floor number counts as "up". The triangle's apex points up the
            // screen for up ladders and down for down ladders, because Godot's y axis grows
            // downward.
            bool up = ladder.DestinationFloor < ladder.Floor;
            float direction = up ? -1 : 1;
            Vector2[] points = [center + new Vector2(0, direction * radius), center + new Vector2(radius, -direction * radius), center + new Vector2(-radius, -direction * radius)];
            DrawColoredPolygon(points, up ? new Color(.25f, 0.9f, 0.45f) : new Color(.25f, .55f, 1));
        }
        foreach (GridPosition loot in Markers.GroundLoot)
            if (OnMap(loot) && Exploration.LayoutTileAt(loot) != DiscoveredTile.Unseen)
            {
                // Moves the loot box toward the cell's lower-right corner, so it overlaps less
                // with a marker centred on the same cell.
                Vector2 center = MarkerCenter(loot) + new Vector2(cell * .2f, cell * .2f);
                float radius = Mathf.Max(2, cell * .22f);
                DrawRect(new Rect2(center - Vector2.One * radius, Vector2.One * radius * 2), new Color(.85f, .55f, 1), false, 2);
            }
        foreach (GridPosition elevator in Markers.Elevators)
            if (OnMap(elevator) && Exploration.LayoutTileAt(elevator) != DiscoveredTile.Unseen)
            {
                Vector2 center = MarkerCenter(elevator);
                float radius = Mathf.Max(3, cell * .34f);
                Color color = new(.3f, 1, .8f);
                // A dark filled square with a left bar and three horizontal rungs.
                DrawRect(new Rect2(center - Vector2.One * radius, Vector2.One * radius * 2), new Color(.02f, .08f, .07f), filled: true);
                DrawLine(center + new Vector2(-radius, -radius), center + new Vector2(-radius, radius), color, 2);
                foreach (float x in new[] { -radius, 0, radius }) DrawLine(center + new Vector2(-radius, x), center + new Vector2(radius, x), color, 2);
            }
        foreach (GridPosition question in Markers.Questions)
            if (OnMap(question) && Exploration.LayoutTileAt(question) != DiscoveredTile.Unseen)
                DrawString(font, MarkerCenter(question) + new Vector2(-cell * .3f, cell * .4f), "?", HorizontalAlignment.Left, -1, Mathf.Max(12, (int)cell), new Color(1, .15f, .15f));
        // Unlike the other markers, contractors are not filtered by discovery. Their letter
        // baseline sits on the cell's bottom edge.
        foreach (GridPosition contractor in Markers.Contractors)
            if (contractor.X >= left && contractor.X < left + width && contractor.Y >= top && contractor.Y < top + height)
                DrawString(font, origin + new Vector2((contractor.X - left) * cell, (contractor.Y - top + 1) * cell), "C", HorizontalAlignment.Left, -1, Mathf.Max(10, (int)cell), new Color(1, .9f, .1f));
        foreach (GridPosition station in Markers.Stations)
            if (OnMap(station) && Exploration.LayoutTileAt(station) != DiscoveredTile.Unseen)
            {
                Vector2 center = MarkerCenter(station);
                float radius = Mathf.Max(3, cell * .34f);
                // A backing square one pixel larger than the H glyph keeps it readable over any
                // tile colour.
                DrawRect(new Rect2(center - Vector2.One * (radius + 1), Vector2.One * (radius * 2 + 2)), new Color(.015f, .035f, .075f));
                Color color = new(.35f, .75f, 1);
                float lineWidth = Mathf.Max(1.5f, cell * .12f);
                DrawLine(center + new Vector2(-radius, -radius), center + new Vector2(-radius, radius), color, lineWidth);
                DrawLine(center + new Vector2(radius, -radius), center + new Vector2(radius, radius), color, lineWidth);
                DrawLine(center + new Vector2(-radius, 0), center + new Vector2(radius, 0), color, lineWidth);
            }
        // Hazards are drawn inside the window whether or not their tile is discovered: an orange
        // diamond with a short dark stroke.
        foreach (GridPosition hazard in Markers.Hazards)
            if (OnMap(hazard))
            {
                Vector2 center = MarkerCenter(hazard);
                float r = cell * .34f;
                DrawColoredPolygon([center + Vector2.Up * r, center + Vector2.Right * r, center + Vector2.Down * r, center + Vector2.Left * r], new Color(1, .47f, .10f));
                DrawLine(center + Vector2.Up * r * .45f, center + Vector2.Down * r * .1f, new Color(.08f, .04f, .01f), 2);
            }
        // Remembered creatures are hollow rings, drawn only on known floor. Live creatures below
        // are drawn as filled dots on top of them.
        foreach (GridPosition creature in Markers.RememberedCreatures)
            if (OnMap(creature) && Exploration.LayoutTileAt(creature) == DiscoveredTile.Floor)
                DrawArc(MarkerCenter(creature), Mathf.Max(3, cell * .27f), 0, Mathf.Tau, 16, new Color(1, .75f, .35f), 2);
        foreach (GridPosition creature in Markers.Creatures)
            if (OnMap(creature))
            {
                Vector2 center = MarkerCenter(creature);
                DrawCircle(center, Mathf.Max(3, cell * .27f), new Color(.08f, .015f, .015f));
                DrawCircle(center, Mathf.Max(2, cell * .19f), new Color(.95f, .20f, .18f));
            }

        PlayerState observer = Exploration.Observer;
        Vector2 p = origin + new Vector2(observer.Position.X - left + .5f, observer.Position.Y - top + .5f) * cell;
        // Each Facing step turns the arrow 90°. The template points toward −y, so the Facing value
        // 0 points up the screen.
        float rotation = (int)observer.Facing * Mathf.Pi / 2;
        Vector2[] marker = [new(0, -.43f), new(.36f, .35f), new(0, .18f), new(-.36f, .35f)];
        for (int i = 0; i < marker.Length; i++) marker[i] = p + marker[i].Rotated(rotation) * cell;
        // A dark disc behind the arrow separates it from the markers beneath. The clamped window
        // always contains the observer's cell, so no OnMap check is needed here.
        DrawCircle(p, cell * .47f, new Color(.035f, .04f, .04f));
        DrawColoredPolygon(marker, Amber);
    }
}

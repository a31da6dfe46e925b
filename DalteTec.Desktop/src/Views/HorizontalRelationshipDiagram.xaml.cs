/*
 * Renders a WPF canvas diagram of how one group's records match records in other groups.
 * SetRecordsAsync is the entry point. It stores the group, its records, the match pairs and the
 * search column names, and keeps only the cross-group pairs. It then loads each linked group's
 * records through the supplied callback and calls DrawDiagram. DrawDiagram sizes the canvas,
 * places the current group as the leftmost column and each other group to its right in ascending
 * ID order, and has DrawGroup record an anchor point per (group, row) in a shared dictionary. Each
 * pair whose two anchors were recorded is drawn as a score-colored curve ending in an arrowhead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using DalteTec.Desktop.Models;
using DalteTec.Desktop.ViewModels;

namespace DalteTec.Desktop.Views;

public partial class HorizontalRelationshipDiagram : UserControl
{
    /// <summary>
    /// Raised only by OnCloseClicked, with this control as sender; closing the view is left to
    /// whoever subscribes.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Layout sizes in WPF device-independent units. Each group column advances by GroupWidth +
    /// GroupSpacing = 460, and each record row by RecordHeight + RecordSpacing = 32.
    /// </summary>
    private const double GroupWidth = 320;
    private const double GroupSpacing = 140;
    private const double RecordHeight = 28;
    private const double RecordSpacing = 4;
    private const double HeaderHeight = 30;

    private int _currentGroupId;
    private List<ReviewRecordViewModel> _currentRecords = new();
    private List<RecordMatchPair> _matchPairs = new();
    /// <summary>
    /// Keyed by connected group ID. SetRecordsAsync fills it before drawing, and DrawDiagram reads
    /// it for both the canvas height and each column. It stays null until a call finds at least one
    /// cross-group pair.
    /// </summary>
    private Dictionary<int, List<ReviewRecord>>? _connectedGroupRecords;
    /// <summary>
    /// Used both for record labels and for tooltips; an empty list makes labels fall back to the
    /// record's first value.
    /// </summary>
    private List<string> _searchColumnNames = new();
    private Func<int, Task<List<ReviewRecord>>>? _loadGroupRecordsFunc;

    public HorizontalRelationshipDiagram()
    {
        InitializeComponent();
    }

    public async Task SetRecordsAsync(int groupId, List<ReviewRecordViewModel> records, List<RecordMatchPair> matchPairs,
        Func<int, Task<List<ReviewRecord>>> loadGroupRecordsFunc, List<string>? searchColumnNames = null)
    {
        // These fields are assigned before the early return, so they reflect the latest call even
        // when nothing is drawn.
        _currentGroupId = groupId;
        _currentRecords = records;
        _matchPairs = matchPairs;
        _searchColumnNames = searchColumnNames ?? new List<string>();
        _loadGroupRecordsFunc = loadGroupRecordsFunc;

        // Filter to only cross-group matches
        var crossGroupPairs = matchPairs.Where(p => p.IsCrossGroupMatch).ToList();

        // With no cross-group pair, the canvas is replaced by a fixed message and no other group's
        // records are loaded.
        if (crossGroupPairs.Count == 0)
        {
            SubtitleLabel.Text = "No connections to other groups";
            DrawNoConnectionsMessage();
            return;
        }

        // Get all connected group IDs
        var connectedGroupIds = crossGroupPairs
            .SelectMany(p => new[] { p.GroupId1, p.GroupId2 })
            .Where(id => id.HasValue && id.Value != groupId)
            .Select(id => id!.Value)
            .Distinct()
            .OrderBy(id => id)
            .ToList();

        // The query above drops nulls and the current group's own ID and removes duplicates.
        // Viewed from group 5, pairs 5–7 and 7–5 give a count of 1, and the ascending order
        // decides the column order from left to right.
        SubtitleLabel.Text = $"Connected to {connectedGroupIds.Count} other group(s)";

        // Load records for all connected groups
        _connectedGroupRecords = new Dictionary<int, List<ReviewRecord>>();
        foreach (var connectedGroupId in connectedGroupIds)
        {
            // Each load is awaited before the next starts. If the callback throws, the exception
            // leaves this method and DrawDiagram is not reached.
            var connectedRecords = await loadGroupRecordsFunc(connectedGroupId);
            _connectedGroupRecords[connectedGroupId] = connectedRecords;
        }

        // Draw the diagram
        DrawDiagram(crossGroupPairs, connectedGroupIds);
    }

    /// <summary>
    /// Clears the canvas and shows fixed text at (50, 50) on a 300 by 100 canvas, replacing any
    /// earlier diagram.
    /// </summary>
    private void DrawNoConnectionsMessage()
    {
        DiagramCanvas.Children.Clear();
        var textBlock = new TextBlock
        {
            Text = "This group has no cross-group connections.\nAll records are only connected within this group.",
            Foreground = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99)),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        Canvas.SetLeft(textBlock, 50);
        Canvas.SetTop(textBlock, 50);
        DiagramCanvas.Children.Add(textBlock);
        DiagramCanvas.Width = 300;
        DiagramCanvas.Height = 100;
    }

    private void DrawDiagram(List<RecordMatchPair> crossGroupPairs, List<int> connectedGroupIds)
    {
        DiagramCanvas.Children.Clear();

        // Calculate layout
        int numGroups = 1 + connectedGroupIds.Count;
        int maxRecords = _currentRecords.Count;
        // DefaultIfEmpty keeps Max from throwing when the dictionary has no entries.
        int maxConnectedRecords = _connectedGroupRecords != null ? _connectedGroupRecords.Values.Select(g => g.Count).DefaultIfEmpty(0).Max() : 0;
        int maxAllRecords = Math.Max(maxRecords, maxConnectedRecords);

        // Example: the current group plus two connected groups gives 3 * 460 + 50 = 1430 wide. If
        // the tallest group has 10 records, the height is 10 * 32 + 30 + 50 = 400.
        double canvasWidth = numGroups * (GroupWidth + GroupSpacing) + 50;
        double canvasHeight = maxAllRecords * (RecordHeight + RecordSpacing) + HeaderHeight + 50;

        DiagramCanvas.Width = canvasWidth;
        DiagramCanvas.Height = canvasHeight;

        // Track node positions for connections
        var nodePositions = new Dictionary<(int groupId, int rowNumber), (double x, double y)>();

        // The current group's column starts at x = 20, and each connected group is placed 460
        // further right, so the second connected group starts at 940.
        double currentX = 20;

        // Draw current group first
        DrawGroup(_currentGroupId, _currentRecords.Select(r => r.Record).ToList(), currentX, isCurrentGroup: true, nodePositions);

        // Draw connected groups
        foreach (var connectedGroupId in connectedGroupIds)
        {
            currentX += GroupWidth + GroupSpacing;
            // A connected group with no loaded entry leaves an empty column. Its records get no
            // anchors, so pairs into it are skipped below.
            if (_connectedGroupRecords != null && _connectedGroupRecords.TryGetValue(connectedGroupId, out var groupRecords))
            {
                DrawGroup(connectedGroupId, groupRecords, currentX, isCurrentGroup: false, nodePositions);
            }
        }

        // Draw connections
        foreach (var pair in crossGroupPairs)
        {
            // A null group ID becomes 0 here, so such a pair is drawn only if a group with ID 0
            // was laid out.
            var key1 = (pair.GroupId1.GetValueOrDefault(), pair.RowNumber1);
            var key2 = (pair.GroupId2.GetValueOrDefault(), pair.RowNumber2);

            // Connections are added after all groups, so they come later in the canvas's child
            // order and render above the boxes. Pairs whose rows were not drawn are skipped
            // without notice.
            if (nodePositions.TryGetValue(key1, out var pos1) && nodePositions.TryGetValue(key2, out var pos2))
            {
                DrawConnection(pos1.x, pos1.y, pos2.x, pos2.y, pair.Score);
            }
        }
    }

    private void DrawGroup(int groupId, List<ReviewRecord> records, double x, bool isCurrentGroup,
        Dictionary<(int groupId, int rowNumber), (double x, double y)> nodePositions)
    {
        // Box height is records * 32 + header 30 + 10 padding, so 3 records give 136. The box top
        // is fixed at 10, so all groups align at the top.
        double groupHeight = records.Count * (RecordHeight + RecordSpacing) + HeaderHeight + 10;

        // Group container
        var border = new Border
        {
            Width = GroupWidth,
            Height = groupHeight,
            Background = new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x26)),
            BorderBrush = new SolidColorBrush(isCurrentGroup ? Color.FromRgb(0x4d, 0x7a, 0x4d) : Color.FromRgb(0x44, 0x44, 0x44)),
            BorderThickness = new Thickness(isCurrentGroup ? 2 : 1),
            CornerRadius = new CornerRadius(4)
        };
        Canvas.SetLeft(border, x);
        Canvas.SetTop(border, 10);
        DiagramCanvas.Children.Add(border);

        // Group header
        var headerBorder = new Border
        {
            Width = GroupWidth - 2,
            Height = HeaderHeight,
            Background = new SolidColorBrush(isCurrentGroup ? Color.FromRgb(0x3d, 0x5c, 0x3d) : Color.FromRgb(0x3d, 0x4a, 0x5c)),
            CornerRadius = new CornerRadius(3, 3, 0, 0)
        };
        Canvas.SetLeft(headerBorder, x + 1);
        Canvas.SetTop(headerBorder, 11);
        DiagramCanvas.Children.Add(headerBorder);

        var headerText = new TextBlock
        {
            Text = isCurrentGroup ? $"Group #{groupId} (Current)" : $"Group #{groupId}",
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        Canvas.SetLeft(headerText, x + 8);
        Canvas.SetTop(headerText, 17);
        DiagramCanvas.Children.Add(headerText);

        // Draw records within group
        double recordY = HeaderHeight + 15;
        // Rows start at y = 45 (header 30 + 15) and advance by 32, so the third record sits at
        // 109.
        foreach (var record in records)
        {
            double recordX = x + 5;
            double recordWidth = GroupWidth - 10;

            // Store node anchor position
            // For current group, connect from right side; for connected groups, connect from left side
            double anchorX = isCurrentGroup ? x + GroupWidth : x;
            double anchorY = recordY + RecordHeight / 2;
            // The anchor is the vertical middle of the row on the edge facing the link. A second
            // record with the same row number in a group overwrites the first one's anchor.
            nodePositions[(groupId, record.RowNumber)] = (anchorX, anchorY);

            // Get the first search column value or fallback to first column
            string searchValue = GetSearchColumnValue(record.OriginalValues);

            // Build tooltip with row, score and all search column values
            string tooltip = $"Row #{record.RowNumber}\nScore: {record.MatchScore:P0}";
            foreach (var columnName in _searchColumnNames)
            {
                if (record.OriginalValues.TryGetValue(columnName, out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    // Values longer than 50 characters are cut to 47 plus "...", so each value
                    // shown in the tooltip is at most 50 characters.
                    var displayValue = value.Length > 50 ? value.Substring(0, 47) + "..." : value;
                    tooltip = tooltip + "\n" + columnName + ": " + displayValue;
                }
            }

            var recordBorder = new Border
            {
                Width = recordWidth,
                Height = RecordHeight,
                Background = new SolidColorBrush(isCurrentGroup ? Color.FromRgb(0x3d, 0x5c, 0x3d) : Color.FromRgb(0x3d, 0x4a, 0x5c)),
                BorderBrush = new SolidColorBrush(isCurrentGroup ? Color.FromRgb(0x4d, 0x7a, 0x4d) : Color.FromRgb(0x4d, 0x6a, 0x8d)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Cursor = Cursors.Hand,
                ToolTip = tooltip
            };
            Canvas.SetLeft(recordBorder, recordX);
            Canvas.SetTop(recordBorder, recordY);
            DiagramCanvas.Children.Add(recordBorder);

            // Limit text length
            if (searchValue.Length > 42)
                searchValue = searchValue.Substring(0, 39) + "...";

            // The label was first capped at 42 characters (39 plus "..."), and CharacterEllipsis
            // trims it further if it still does not fit the width.
            var recordText = new TextBlock
            {
                Text = $"#{record.RowNumber}: {searchValue}",
                Foreground = Brushes.White,
                FontSize = 10,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Width = recordWidth - 8
            };
            Canvas.SetLeft(recordText, recordX + 4);
            Canvas.SetTop(recordText, recordY + 6);
            DiagramCanvas.Children.Add(recordText);

            // Advancing after the row leaves a 4-unit gap before the next record.
            recordY += RecordHeight + RecordSpacing;
        }
    }

    /// <summary>
    /// Draws a cubic Bezier between the two anchors, colored by GetScoreColor, with a glow for
    /// scores of at least 0.9 and an arrowhead at the right-hand end.
    /// </summary>
    private void DrawConnection(double x1, double y1, double x2, double y2, double score)
    {
        // Ensure line goes from left to right
        bool leftToRight = x1 < x2;
        // Swapping makes the right-hand point the end whatever the pair's order. Equal x values
        // take the second point as the start.
        double startX = leftToRight ? x1 : x2;
        double endX = leftToRight ? x2 : x1;
        double startY = leftToRight ? y1 : y2;
        double endY = leftToRight ? y2 : y1;

        var color = GetScoreColor(score);
        var brush = new SolidColorBrush(color);

        // Draw curved line
        double midX = (startX + endX) / 2;
        var pathFigure = new PathFigure { StartPoint = new Point(startX, startY) };
        // Both control points share the middle x, so the curve leaves and arrives horizontally.
        // From (340, 59) to (480, 91), the control points are (410, 59) and (410, 91).
        var bezier = new BezierSegment
        {
            Point1 = new Point(midX, startY),
            Point2 = new Point(midX, endY),
            Point3 = new Point(endX, endY)
        };
        pathFigure.Segments.Add(bezier);
        var pathGeometry = new PathGeometry();
        pathGeometry.Figures.Add(pathFigure);

        var path = new Path
        {
            Stroke = brush,
            StrokeThickness = 2,
            Data = pathGeometry,
            Opacity = 0.8
        };

        // Add tooltip
        path.ToolTip = $"Match Score: {score:P0}";

        if (score >= 0.9)
        {
            // ShadowDepth 0 centers the blur on the stroke, which gives a glow in the line's own
            // color.
            path.Effect = new DropShadowEffect
            {
                Color = color,
                BlurRadius = 6,
                ShadowDepth = 0,
                Opacity = 0.5
            };
        }

        DiagramCanvas.Children.Add(path);

        // Draw arrowhead at target (right side); the line always ends there heading right
        DrawArrowhead(endX, endY, 0, brush);
    }

    /// <summary>
    /// The tip is at the origin and the base sits 6 back and 6 tall, because arrowSize / 2 is the
    /// integer 3. The shape is rotated by angle degrees and then moved to (x, y), so with angle 0
    /// it points right.
    /// </summary>
    private void DrawArrowhead(double x, double y, double angle, Brush brush)
    {
        int arrowSize = 6;
        var points = new PointCollection
        {
            new Point(0, 0),
            new Point(-arrowSize, -arrowSize / 2),
            new Point(-arrowSize, arrowSize / 2)
        };

        var arrow = new Polygon
        {
            Points = points,
            Fill = brush
        };

        var transform = new TransformGroup();
        transform.Children.Add(new RotateTransform(angle));
        transform.Children.Add(new TranslateTransform(x, y));
        arrow.RenderTransform = transform;

        DiagramCanvas.Children.Add(arrow);
    }

    /// <summary>
    /// Thresholds are checked from highest down, so 0.75 fails the first test and gets the second
    /// color. Anything below 0.6, including negative values, falls through to the last color.
    /// </summary>
    private static Color GetScoreColor(double score)
    {
        if (score >= 0.9)
            return Color.FromRgb(0x4c, 0xaf, 0x50); // Green
        if (score >= 0.7)
            return Color.FromRgb(0xff, 0xc1, 0x07); // Yellow
        if (score >= 0.6)
            return Color.FromRgb(0xff, 0x98, 0x00); // Orange
        return Color.FromRgb(0xf4, 0x43, 0x36); // Red
    }

    /// <summary>
    /// Joins every configured column that has a non-blank value, in configured order, with " | ";
    /// Name "A" and City "B" give "A | B". Without any such value it takes the dictionary's first
    /// value, and an empty dictionary or a blank first value gives "N/A".
    /// </summary>
    private string GetSearchColumnValue(Dictionary<string, string> originalValues)
    {
        // First, try to get values from all configured search columns
        var searchValues = new List<string>();
        foreach (var columnName in _searchColumnNames)
        {
            if (originalValues.TryGetValue(columnName, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                searchValues.Add(value);
            }
        }

        // If we found search column values, return them joined
        if (searchValues.Count > 0)
        {
            return string.Join(" | ", searchValues);
        }

        // Fallback to first available column value
        var firstValue = originalValues.Values.FirstOrDefault();
        return string.IsNullOrWhiteSpace(firstValue) ? "N/A" : firstValue;
    }

    /// <summary>
    /// Only forwards the click to CloseRequested; the null check skips the call when nobody is
    /// subscribed.
    /// </summary>
    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}

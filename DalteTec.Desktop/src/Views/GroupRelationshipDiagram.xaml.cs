/*
 * Draws one duplicate group as a circle of record nodes joined by lines for their match pairs.
 * SetRecords stores the records (sorted by score), the pairs and the search column names, fills in
 * the titles and draws. A canvas resize redraws from that stored state. A pair whose two rows are
 * both on the circle gets a solid line coloured by score, with a percentage label. A pair with
 * only one row present gets a short dashed line outward to a small external node. Lines are added
 * before nodes so the nodes sit on top. The close button only raises CloseRequested; the host
 * decides what to do.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DalteTec.Desktop.ViewModels;
using DalteTec.Desktop.Models;

namespace DalteTec.Desktop.Views
{
    public partial class GroupRelationshipDiagram : UserControl
    {
        private int _groupId;
        /// <summary>
        /// Kept sorted by descending MatchScore, and list order sets each node's place on the
        /// circle, so the best match sits at the top.
        /// </summary>
        private List<ReviewRecordViewModel> _records = new();
        private List<RecordMatchPair> _matchPairs = new();
        /// <summary>
        /// Columns whose values become the node labels; an empty list makes labels fall back to the
        /// record's first value or its row number.
        /// </summary>
        private List<string> _searchColumnNames = new();

        public event EventHandler? CloseRequested;

        public GroupRelationshipDiagram()
        {
            InitializeComponent();
        }

        public void SetRecords(int groupId, List<ReviewRecordViewModel> records, List<RecordMatchPair> matchPairs, List<string>? searchColumnNames = null)
        {
            _groupId = groupId;
            // OrderByDescending builds a new list, so the caller's list keeps its own order.
            _records = records.OrderByDescending(r => r.MatchScore).ToList();
            _matchPairs = matchPairs;
            _searchColumnNames = searchColumnNames ?? new List<string>();

            // These counts use the IsCrossGroupMatch flag, while DrawDiagram picks solid or dashed
            // by whether both rows are in the record list.
            var internalCount = matchPairs.Count(p => !p.IsCrossGroupMatch);
            var crossCount = matchPairs.Count(p => p.IsCrossGroupMatch);

            TitleLabel.Text = $"Group #{groupId} Relationships";
            SubtitleLabel.Text = crossCount > 0
                ? $"{records.Count} records, {internalCount} internal links, {crossCount} cross-group links"
                : $"{records.Count} records, {internalCount} match relationships";

            // May draw nothing yet if the canvas has no size; OnCanvasSizeChanged redraws once
            // layout gives it one.
            DrawDiagram();
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Nothing is drawn until SetRecords has supplied records.
            if (_records.Count > 0)
            {
                DrawDiagram();
            }
        }

        private void DrawDiagram()
        {
            // Every draw rebuilds all shapes from scratch, so resizing never leaves stale elements
            // behind.
            DiagramCanvas.Children.Clear();

            if (_records.Count == 0) return;

            var centerX = DiagramCanvas.ActualWidth / 2;
            var centerY = DiagramCanvas.ActualHeight / 2;

            // Before the first layout pass ActualWidth and ActualHeight are zero, and positions
            // would collapse onto the corner.
            if (centerX <= 0 || centerY <= 0) return;

            // Leaves a 70-unit margin for node size, with a floor of 60. A 400x300 canvas gives
            // 150 - 70 = 80; a 200x150 canvas gives 5, which is raised to 60.
            var radius = Math.Min(DiagramCanvas.ActualWidth, DiagramCanvas.ActualHeight) / 2 - 70;
            if (radius < 60) radius = 60;

            // Calculate positions for each record in a circle
            var positions = new Dictionary<int, (double x, double y)>();
            // Spaces nodes evenly. With 4 records the step is π/2, so nodes land at top, right,
            // bottom and left.
            var angleStep = _records.Count > 0 ? (2 * Math.PI / _records.Count) : 0;

            for (int i = 0; i < _records.Count; i++)
            {
                // Starting at -π/2 puts index 0 at the top, because WPF's y axis grows downward:
                // cos = 0 and sin = -1 give (centerX, centerY - radius).
                var angle = -Math.PI / 2 + i * angleStep; // Start from top
                var x = centerX + radius * Math.Cos(angle);
                var y = centerY + radius * Math.Sin(angle);
                // Keyed by row number, so records sharing a row number share one position and the
                // later one wins.
                positions[_records[i].RowNumber] = (x, y);
            }

            // Draw match connections first (behind nodes)
            foreach (var pair in _matchPairs)
            {
                var hasRow1 = positions.TryGetValue(pair.RowNumber1, out var pos1);
                var hasRow2 = positions.TryGetValue(pair.RowNumber2, out var pos2);

                // A pair with neither row in this group draws nothing.
                if (hasRow1 && hasRow2)
                {
                    // Both records are in this group - draw full line
                    var line = CreateConnectionLine(pos1.x, pos1.y, pos2.x, pos2.y, pair.Score, false);
                    DiagramCanvas.Children.Add(line);

                    // The score label sits at the midpoint of the line.
                    var midX = (pos1.x + pos2.x) / 2;
                    var midY = (pos1.y + pos2.y) / 2;
                    var label = CreateScoreLabel(pair.Score, midX, midY, false);
                    DiagramCanvas.Children.Add(label);
                }
                else if (hasRow1 || hasRow2)
                {
                    // Cross-group match - draw line to an "external" indicator
                    var localPos = hasRow1 ? pos1 : pos2;
                    var externalRow = hasRow1 ? pair.RowNumber2 : pair.RowNumber1;
                    var externalGroup = hasRow1 ? pair.GroupId2 : pair.GroupId1;

                    // Calculate external indicator position (outside the circle)
                    var angle = Math.Atan2(localPos.y - centerY, localPos.x - centerX);
                    var extX = localPos.x + 50 * Math.Cos(angle);
                    var extY = localPos.y + 50 * Math.Sin(angle);

                    // Draw dashed line to external
                    var line = CreateConnectionLine(localPos.x, localPos.y, extX, extY, pair.Score, true);
                    DiagramCanvas.Children.Add(line);

                    // Draw external node indicator
                    var extNode = CreateExternalNode(externalRow, externalGroup, pair.Score);
                    // Fixed offsets roughly centre the external node on the end of the dashed
                    // line. Each cross-group pair gets its own indicator, even when several pairs
                    // point to the same external row.
                    Canvas.SetLeft(extNode, extX - 35);
                    Canvas.SetTop(extNode, extY - 15);
                    DiagramCanvas.Children.Add(extNode);
                }
            }

            // Draw record nodes
            foreach (var record in _records)
            {
                // Every record has a position, since positions was filled from this same list.
                var (x, y) = positions[record.RowNumber];

                // Counts every pair touching this row, cross-group ones included. More than two
                // marks the node as a hub.
                var connectionCount = _matchPairs.Count(p =>
                    p.RowNumber1 == record.RowNumber || p.RowNumber2 == record.RowNumber);

                var node = CreateRecordNode(record, connectionCount > 2);
                // Fixed half-size offsets roughly centre the node on its circle point.
                Canvas.SetLeft(node, x - 45);
                Canvas.SetTop(node, y - 22);
                DiagramCanvas.Children.Add(node);
            }
        }

        private Line CreateConnectionLine(double x1, double y1, double x2, double y2, double score, bool isCrossGroup)
        {
            // Cross-group lines use one fixed blue whatever the score; internal lines are coloured
            // by score bands. Thickness follows the score either way.
            var color = isCrossGroup ? Color.FromRgb(100, 149, 237) : GetScoreColor(score);
            var thickness = GetLineThickness(score);

            var line = new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = thickness,
                StrokeDashArray = isCrossGroup ? new DoubleCollection { 4, 2 } : null,
                Opacity = isCrossGroup ? 0.7 : 0.8
            };

            return line;
        }

        private Border CreateScoreLabel(double score, double x, double y, bool isCrossGroup)
        {
            var color = isCrossGroup ? Color.FromRgb(100, 149, 237) : GetScoreColor(score);

            var textBlock = new TextBlock
            {
                Text = $"{score:P0}",
                Foreground = new SolidColorBrush(color),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold
            };

            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(220, 37, 37, 38)),
                Padding = new Thickness(3, 1, 3, 1),
                CornerRadius = new CornerRadius(2),
                Child = textBlock
            };

            // Offsets roughly centre the small label on the given point.
            Canvas.SetLeft(border, x - 15);
            Canvas.SetTop(border, y - 8);

            return border;
        }

        private Border CreateRecordNode(ReviewRecordViewModel record, bool isHub)
        {
            var scoreColor = GetScoreColor(record.MatchScore);

            // Get the search column value to display as the main identifier
            var displayValue = GetSearchColumnValue(record);
            // Values over 25 characters are cut to 22 plus "...", giving 25 in total. The
            // TextBlock's MaxWidth of 90 with ellipsis may shorten it further on screen.
            if (displayValue.Length > 25)
            {
                displayValue = displayValue.Substring(0, 22) + "...";
            }

            var stackPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Primary identifier - search column value
            stackPanel.Children.Add(new TextBlock
            {
                Text = displayValue,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 90
            });

            // Row number as secondary info
            stackPanel.Children.Add(new TextBlock
            {
                Text = $"Row {record.RowNumber}",
                Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                FontSize = 9,
                HorizontalAlignment = HorizontalAlignment.Center
            });

            // Hub nodes get a greenish fill and a thicker, rounder border. The border colour
            // always follows the record's own score.
            var border = new Border
            {
                Background = isHub
                    ? new SolidColorBrush(Color.FromRgb(61, 92, 61)) // Green-ish for hub
                    : new SolidColorBrush(Color.FromRgb(45, 45, 48)),
                BorderBrush = new SolidColorBrush(scoreColor),
                BorderThickness = new Thickness(isHub ? 3 : 2),
                CornerRadius = new CornerRadius(isHub ? 6 : 4),
                Padding = new Thickness(10, 4, 10, 4),
                Child = stackPanel,
                Cursor = Cursors.Hand,
                ToolTip = CreateNodeTooltip(record)
            };

            return border;
        }

        /// <summary>
        /// Joins the non-blank values of every search column with " | ". If none has a value, it
        /// uses the record's first original value in enumeration order. Failing that, it shows "Row
        /// N".
        /// </summary>
        private string GetSearchColumnValue(ReviewRecordViewModel record)
        {
            // Try to get values from all search columns and combine them
            var values = new List<string>();
            foreach (var colName in _searchColumnNames)
            {
                if (record.OriginalValues.TryGetValue(colName, out var val) && !string.IsNullOrWhiteSpace(val))
                {
                    values.Add(val);
                }
            }

            if (values.Count > 0)
            {
                return string.Join(" | ", values);
            }

            // Fallback: show the first original value
            var firstValue = record.OriginalValues.Values.FirstOrDefault();
            // FirstOrDefault gives null for a record with no values, which IsNullOrWhiteSpace
            // treats as blank.
            return string.IsNullOrWhiteSpace(firstValue) ? $"Row {record.RowNumber}" : firstValue;
        }

        private Border CreateExternalNode(int rowNumber, int? groupId, double score)
        {
            var stackPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };

            stackPanel.Children.Add(new TextBlock
            {
                Text = $"Row {rowNumber}",
                Foreground = new SolidColorBrush(Color.FromRgb(100, 149, 237)),
                FontWeight = FontWeights.SemiBold,
                FontSize = 9,
                HorizontalAlignment = HorizontalAlignment.Center
            });

            // The group line is shown only when the pair carries a group id for the external row.
            if (groupId.HasValue)
            {
                stackPanel.Children.Add(new TextBlock
                {
                    Text = $"Group {groupId}",
                    Foreground = new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                    FontSize = 8,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }

            var toolTip = new System.Windows.Controls.ToolTip
            {
                Content = $"External record (Row {rowNumber})\nIn Group #{groupId}\nMatch Score: {score:P0}",
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                Foreground = Brushes.White,
                Padding = new Thickness(8)
            };

            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(180, 30, 30, 40)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(100, 149, 237)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 2, 6, 2),
                Child = stackPanel,
                Cursor = Cursors.Hand,
                ToolTip = toolTip
            };

            return border;
        }

        /// <summary>
        /// Builds the hover panel for a record: row, score, keep status, link counts and up to four
        /// original values.
        /// </summary>
        private ToolTip CreateNodeTooltip(ReviewRecordViewModel record)
        {
            var stackPanel = new StackPanel();

            stackPanel.Children.Add(new TextBlock
            {
                Text = $"Row #{record.RowNumber}",
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            });

            stackPanel.Children.Add(new TextBlock
            {
                Text = $"Match Score: {record.MatchScore:P0}",
                Foreground = new SolidColorBrush(GetScoreColor(record.MatchScore)),
                Margin = new Thickness(0, 4, 0, 0)
            });

            stackPanel.Children.Add(new TextBlock
            {
                Text = record.IsKept ? "Status: KEEP" : "Status: REMOVE",
                Foreground = record.IsKept
                    ? new SolidColorBrush(Color.FromRgb(144, 238, 144))
                    : new SolidColorBrush(Color.FromRgb(255, 107, 107)),
                Margin = new Thickness(0, 2, 0, 0)
            });

            // Count internal connections (same group)
            var internalLinks = _matchPairs.Count(p =>
                (p.RowNumber1 == record.RowNumber || p.RowNumber2 == record.RowNumber) && !p.IsCrossGroupMatch);

            // Count cross-group connections
            var crossGroupLinks = _matchPairs.Count(p =>
                (p.RowNumber1 == record.RowNumber || p.RowNumber2 == record.RowNumber) && p.IsCrossGroupMatch);

            stackPanel.Children.Add(new TextBlock
            {
                Text = $"Connections: {internalLinks} internal" + (crossGroupLinks > 0 ? $", {crossGroupLinks} cross-group" : ""),
                Foreground = new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                FontSize = 10,
                Margin = new Thickness(0, 4, 0, 0)
            });

            // Show original values
            if (record.OriginalValues.Count > 0)
            {
                stackPanel.Children.Add(new Separator
                {
                    Background = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                    Margin = new Thickness(0, 6, 0, 6)
                });

                var displayCount = 0;
                foreach (var kvp in record.OriginalValues)
                {
                    // Caps the listed values at four to keep the tooltip short.
                    if (displayCount >= 4) break;

                    var value = kvp.Value;
                    // Longer values are cut to 37 characters plus "...", 40 in total.
                    if (value.Length > 40)
                    {
                        value = value.Substring(0, 37) + "...";
                    }

                    stackPanel.Children.Add(new TextBlock
                    {
                        Text = $"{kvp.Key}: {value}",
                        Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                        FontSize = 11
                    });

                    displayCount++;
                }
            }

            return new ToolTip
            {
                Content = stackPanel,
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8)
            };
        }

        /// <summary>
        /// Bands: 0.90 and up green, 0.70 up to 0.90 amber, 0.60 up to 0.70 orange, below that red.
        /// So 0.75 is amber and 0.59 is red.
        /// </summary>
        private static Color GetScoreColor(double score)
        {
            if (score >= 0.90)
                return Color.FromRgb(76, 175, 80); // Green
            if (score >= 0.70)
                return Color.FromRgb(255, 193, 7); // Amber
            if (score >= 0.60)
                return Color.FromRgb(255, 152, 0); // Orange
            return Color.FromRgb(244, 67, 54); // Red
        }

        /// <summary>
        /// Uses the same thresholds as GetScoreColor, so line colour and thickness change at the
        /// same scores.
        /// </summary>
        private static double GetLineThickness(double score)
        {
            if (score >= 0.90) return 3;
            if (score >= 0.70) return 2.5;
            if (score >= 0.60) return 2;
            return 1.5;
        }
    }
}

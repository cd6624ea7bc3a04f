/*
 * Rebuilds a page's paragraphs and text lines from the words it already holds, using word geometry
 * and, when the page has an image, the graphical lines and boxes found in its bitonal form.
 * AnalyzePage regroups the words into text-line clusters and derives page statistics. It can add
 * handwritten placeholders from image blobs, then cuts each line into snippets at wide gaps, label
 * colons, a shared left margin, aligned closing parentheses and vertical rules. Snippets inside
 * detected boxes become their own paragraphs, while the rest are split at paragraph gaps, font
 * jumps, column gutters and horizontal rules, merged downwards and clustered, and each group is
 * classified into Paragraph and Sentence objects. Snippets keep SnippetsBelow links to snippets in
 * following lines, set by ConnectTextlineSnippets over a window of the three latest lines, so
 * every step that splits or removes a snippet also repairs those links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alnonex.Taldetro;
using Alnonex.Taldetro.ImageProcessing.BitmapBuffer;
using Alnonex.Taldetro.LineAnalysis;

namespace Alnonex.Gavia
{
	/// <summary>
	/// All working state lives in the lists and objects passed between the static helpers; nothing
	/// is kept between calls.
	/// </summary>
	public static class ParagraphAnalyzer
	{
		/// <summary>
		/// Passed to ReplaceParagraphs with the results; AnalyzePage skips a page whose
		/// LayoutAnalysisVersion is at least this value and whose stored parameter hash matches, so
		/// a page stored with a lower version is analyzed again.
		/// </summary>
		private const int _version = 15;

		/// <summary>
		/// Returns true only when the rebuilt paragraphs hold at least one word. It returns false
		/// when the page is skipped, has no layout information, yields no usable text lines, or
		/// produces only empty paragraphs; in that last case the layout version is reset to zero
		/// afterwards.
		/// </summary>
		public static bool AnalyzePage(Page page, PageAnalyzerParams parms)
		{
			// Both tests are needed: a page already analyzed at this version but with parameters
			// giving a different hash is analyzed again.
			if (page.LayoutAnalysisVersion >= _version && page.LayoutParamsHashCode == parms.CalculateHashCode())
			{
				//already analyzed
				return false;
			}

			if (!page.HasLayoutInformation)
			{
				// Resetting the version keeps a page without layout information from passing the
				// skip test above on a later call.
				page.ResetPageLayoutVersionToZero();
				return false;
			}

			var result = new List<Paragraph>();

			//Store values from original paragraphs and reset words RuleType-list
			page.ResetPageLayout();

			//create textlines with snippets
			List<Cluster> textlineCluster = GetTextlinesAsCluster(page);
			// When there were no words, or every line was dropped as noise, an empty paragraph
			// list is passed to ReplaceParagraphs with _version, and the parameter hash has not
			// yet been updated.
			if (textlineCluster.Count == 0)
			{
				page.ReplaceParagraphs(result, _version);
				return false;
			}

			// The hash is stored only once there is text to lay out; together with _version it
			// drives the skip test at the top.
			page.LayoutParamsHashCode = parms.CalculateHashCode();

			// Statistics must come before handwritten-word insertion, whose blob size limits are
			// derived from AverageLineHeight.
			var pageStatistics = CalculatePageStatistics(textlineCluster, page);

			Image bitonalImage = null;
			if (page.HasPageImage)
			{
				bitonalImage = page.GetBitonalPageImage();
				// Handwritten placeholders are added to the clusters before snippets are built, so
				// they are split, labelled and linked like printed words.
				if (bitonalImage != null && parms.ExtractHandwrittenWords)
				{
					InsertHandwrittenWords(bitonalImage, textlineCluster, pageStatistics);
				}
			}

			// From here on each TextlineContainer is one visual text line holding its snippets
			// left to right, with SnippetsBelow links already set to the lines above.
			var textlineContainers = CreateTextlineSnippets(textlineCluster, pageStatistics);

			// Runs once, here, so only the snippet ends produced by CreateTextlineSnippets receive
			// the added space.
			EnforceWhiteSpaceAtEndOfSnippets(textlineContainers);

			LinesAndBoxes linesBoxes = null;
			// Everything in this block needs the bitonal image; without it linesBoxes stays null,
			// which hasBoxes and SplitTextlinesByHorizontalLines treat as no lines and no boxes.
			if (bitonalImage != null)
			{
				// Needs the snippets, because extractGraphicalLines drops vertical lines that
				// mostly pass through words rather than between them.
				linesBoxes = extractGraphicalLines(bitonalImage, textlineContainers);

				// Underline handling depends on parms.UseUnderline, while splitting at vertical
				// lines runs whenever such lines exist.
				if (linesBoxes.HorizontalUnderLines != null && linesBoxes.HorizontalUnderLines.Count > 0 && parms.UseUnderline)
				{
					textlineContainers = InsertHorGraphicLines(textlineContainers, linesBoxes.HorizontalUnderLines);
				}

				if (linesBoxes.VerticalLines != null && linesBoxes.VerticalLines.Count > 0)
				{
					textlineContainers = SplitSnippetsByVertLines(textlineContainers, pageStatistics, linesBoxes.VerticalLines);
				}

				//Save in page(coordinates scaling)
				page.XResolution = bitonalImage.XResolution;
				page.YResolution = bitonalImage.YResolution;
				// These page dimensions are read back by CalculatePageStatistics on a later run,
				// where a width or height above 100 replaces the extents measured from words.
				page.PageWidth = bitonalImage.Width;
				page.PageHeight = bitonalImage.Height;
			}

			// Both run with or without an image; the left-margin split comes first, so the
			// parenthesis split works on snippets already cut at the margin.
			textlineContainers = SplitSnippetsAtLeftMargin(textlineContainers, pageStatistics);
			textlineContainers = SplitSnippetsAtParenthesis(textlineContainers, pageStatistics);

			//Prepare textline snippets for layout detection
			textlineContainers = CleanupSnippets(textlineContainers);

			// Without boxes the same list flows into the paragraph pipeline. With boxes a copy
			// with fresh snippet lists is made, so GetBoxedParagraphs can remove boxed snippets
			// from it while textlineContainers still holds them for ConvertTextLines; the Cluster
			// objects themselves are shared by both.
			List<TextlineContainer> textlineContainersWithOutBoxes = textlineContainers;
			if (hasBoxes(linesBoxes))
			{
				textlineContainersWithOutBoxes = clone(textlineContainers);
				var boxedParagraphs = GetBoxedParagraphs(textlineContainersWithOutBoxes, linesBoxes, pageStatistics);
				result.AddRange(boxedParagraphs);
			}

			// Read from the innermost call outwards: the whole page starts as one group, which is
			// split at vertical paragraph gaps and font jumps, then at column gutters; groups
			// stacked closely below each other are merged, the same two splits run again, groups
			// are cut at horizontal rules, separated into clusters of nearby snippets, and finally
			// classified into paragraphs.
			List<Paragraph> paragraphs = CreateParagraphsFromTextlineSnippets(ClusterSnippets(SplitTextlinesByHorizontalLines(SplitTextlinesVertically(SplitTextlinesHorizontally(MergeTextlinesHorizontally(SplitTextlinesVertically(SplitTextlinesHorizontally(new List<List<TextlineContainer>> { textlineContainersWithOutBoxes }, pageStatistics))), pageStatistics)), linesBoxes), pageStatistics), pageStatistics);
			result.AddRange(paragraphs);

			//Sort paragrars
			result.Sort((first, second) =>
				{
					// Paragraphs whose vertical spans do not overlap are ordered by top,
					// overlapping ones by left. Example: A spans 100 to 200 at left 500 and B
					// spans 150 to 180 at left 50; they overlap, so B comes first.
					if (first.Top > second.Bottom || second.Top > first.Bottom)
					{
						return first.Top.CompareTo(second.Top);
					}

					return first.Left.CompareTo(second.Left);
				});

			page.ReplaceParagraphs(result, _version);
			// Text lines are built from textlineContainers, which still hold boxed snippets, so
			// boxed text appears both in the box paragraphs and in the page's text lines.
			page.ReplaceTextLines(ConvertTextLines(textlineContainers));

			//Return true if one or more words
			foreach (Paragraph p in result)
			{
				foreach (Sentence s in p.Sentences)
				{
					foreach (Word w in s.Words)
					{
						return true;
					}
				}
			}

			// Reached when no paragraph holds a word; the version reset makes the next call
			// analyze the page again.
			page.ResetPageLayoutVersionToZero();

			return false;
		}

		/// <summary>
		/// Analyzes with default PageAnalyzerParams.
		/// </summary>
		public static bool AnalyzePage(Page page)
		{
			return AnalyzePage(page, new PageAnalyzerParams());
		}

		/// <summary>
		/// Gives the last word of every snippet a trailing whitespace item when it has none, placed
		/// right after the word's text. Example: a word "Total" at offset 12 gets a space at offset
		/// 17.
		/// </summary>
		private static void EnforceWhiteSpaceAtEndOfSnippets(List<TextlineContainer> textlineContainers)
		{
			foreach (var container in textlineContainers)
			{
				foreach (var snippet in container.Snippets)
				{
					Word lastWord = snippet.Words.Last();
					if (lastWord != null && lastWord.FollowingWhitespaces.Count == 0)
					{
						lastWord.FollowingWhitespaces.Add(new TextItem(" ", TextType.WhiteSpace, lastWord.Text.Length + lastWord.WordOffset));
					}
				}
			}
		}

		/// <summary>
		/// Derives line and font sizes from word boxes. Words with more than one character that are
		/// taller than wide, and words with a non-positive width or height, are left out of the
		/// sums; a line adds to AverageLineHeight only when none of its words was left out.
		/// </summary>
		private static PageStatistics CalculatePageStatistics(List<Cluster> textlineCluster, Page page)
		{
			//Get average text line height for words with only one character
			var ps = new PageStatistics();
			// Floors: the maxima below start from a 100 by 100 page and a font height of 1.
			ps.MaxFontHeight = 1;
			ps.PageHeight = 100;
			ps.PageWidth = 100;
			int assices = 0;
			int numHeight = 0;
			int tot = 0;
			int totNum = 0;
			uint totHeight = 0;
			uint numLinesHeight = 0;
			foreach (Cluster textline in textlineCluster)
			{
				bool hasOnlyOneChar = true;
				foreach (Word w in textline.Words)
				{
					if (w.Text.Length > 1 && w.Height > w.Width)
					{
						hasOnlyOneChar = false;
					}
					else if (w.Height <= 0 || w.Width <= 0)
					{
						hasOnlyOneChar = false;
					}
					else
					{
						if (w.HeightAscent > 0)
						{
							assices++;
							numHeight += w.HeightAscent;
							ps.MaxFontHeight = Math.Max(ps.MaxFontHeight, w.HeightAscent);
						}

						ps.PageWidth = Math.Max(ps.PageWidth, w.Right);
						ps.PageHeight = Math.Max(ps.PageHeight, w.Bottom);

						tot++;
						totNum += w.Height;
					}
				}

				if (hasOnlyOneChar)
				{
					//Find height of textlines with only one character
					totHeight += (uint)textline.Height;
					numLinesHeight++;
				}
			}

			// More than 10 words with a positive ascent give the mean ascent; otherwise the mean
			// word height is used, and 20 when no word qualified. Example: 12 ascents summing to
			// 240 give 20.
			if (assices > 10)
			{
				ps.AverageFontHeight = numHeight / assices;
			}
			else if (tot > 0)
			{
				//base average font height on word height
				ps.AverageFontHeight = totNum / tot;
			}
			else
			{
				//Something wrong, does not have any words in the textlines.
				//Set to reasonable value
				ps.AverageFontHeight = 20;
			}

			// Integer mean of the heights of qualifying lines, with 20 when no line qualified.
			if (numLinesHeight == 0)
			{
				ps.AverageLineHeight = 20;
			}
			else
			{
				ps.AverageLineHeight = (int)(totHeight / numLinesHeight);
			}

			// Page dimensions above 100 stored on the page win over the word extents measured
			// above.
			if (page.PageWidth > 100)
			{
				ps.PageWidth = page.PageWidth;
			}

			if (page.PageHeight > 100)
			{
				ps.PageHeight = page.PageHeight;
			}

			return ps;
		}

		/// <summary>
		/// Finds ink that no known word covers and turns it into handwritten placeholder words.
		/// Word rectangles are blanked through BlobFinder.BlankImage, and blobs within the size
		/// limits below, found in the image it returns, become words with text "***" attached to
		/// the text line they overlap best, or to a new line.
		/// </summary>
		private static void InsertHandwrittenWords(Image bitonalImage, List<Cluster> textlineCluster, PageStatistics pageStatistics)
		{
			if (textlineCluster.Count == 0)
			{
				return;
			}

			var colorImage2 = BlobFinder.BlankImage(bitonalImage, createRectanglesFromWords(textlineCluster), 2);

			// Blob limits from the page: width up to 60% of the image width and at least half a
			// line height, height between a third of a line height and four line heights. Example:
			// AverageLineHeight 30 gives heights 10 to 120 and a minimum width of 15.
			int max = bitonalImage.Width * 60 / 100;
			int maxHeight = pageStatistics.AverageLineHeight * 4;
			int minHeight = pageStatistics.AverageLineHeight / 3;
			int minWidth = pageStatistics.AverageLineHeight / 2;

			// Widest blobs are placed first; each placed blob joins a cluster, so later blobs are
			// matched against the grown lines.
			foreach (var blob in BlobFinder.GetBlobs(colorImage2, 40, minHeight, minWidth, max, maxHeight, 0.048, 2.6, 10).OrderByDescending(x => x.Width))
			{
				int blobTop = (int)blob.Top;
				int blobBottom = (int)blob.Bottom;
				Cluster bestItem = null;
				int bestOverlap = 0;
				int bestHoriz = int.MaxValue;

				//Find textline to merge box with
				foreach (var textline in textlineCluster)
				{
					if (blobBottom > textline.Top && blobTop < textline.Bottom)
					{
						//Vertical overlap
						int overlap = Math.Min(blobBottom, textline.Bottom) - Math.Max(blobTop, textline.Top);

						if ((((double)overlap / (double)Math.Min(textline.Height, blob.Height)) >= 0.55) && (bestOverlap < overlap))
						{
							//Acceptable overlap
							//Find word with shortest horizontal distance
							int horDist = int.MaxValue;
							foreach (var w in textline.Words.Where(x => x.TextType != TextType.Handwritten))
							{
								// Distance between word and blob centers, measured only to printed
								// words.
								int d = Math.Abs((w.Left + w.Width / 2) - (blob.Left + blob.Width / 2));
								if (d < horDist)
								{
									horDist = d;
								}
							}

							if (bestOverlap < overlap)
							{
								bestOverlap = overlap;
								bestItem = textline;
								bestHoriz = horDist;
							}
							else if (bestOverlap == overlap && horDist < bestHoriz)
							{
								//Same vertical but better horizontal
								bestItem = textline;
								bestHoriz = horDist;
							}
						}
					}
				}

				// A blob that matches no line becomes a line of its own, appended to the list.
				if (bestItem == null)
				{
					//Add a new text line
					bestItem = new Cluster();
					textlineCluster.Add(bestItem);
				}

				Word hw = new Word("***", TextType.Handwritten, 0) { Top = blob.Top, Left = blob.Left, Width = blob.Width, Height = blob.Height };
				bestItem.AddWord(hw);
			}

			//Sort textline cluster on top coordinates
			textlineCluster.Sort((left, right) => left.Top.CompareTo(right.Top));

			//Merge handwritten words
			foreach (var item in textlineCluster)
			{
				if (item.Words.Any(x => x.TextType == TextType.Handwritten))
				{
					//Sort and merge handwritten words into phrase so that it is easier to test if the merge
					//with coordinates is reasonble
					item.SortWords();
					// Only lines that received a handwritten word are sorted and merged.
					item.MergeHandwrittenWords();
				}
			}
		}

		/// <summary>
		/// Uses underlines found in the image: words above a line are flagged underlined and
		/// stretched towards its ends, while a line under an empty gap gets a "***" handwritten
		/// placeholder there. The containers are changed in place and the same list is returned.
		/// </summary>
		private static List<TextlineContainer> InsertHorGraphicLines(List<TextlineContainer> textlineContainers, IList<Line> horLines)
		{
			// Sorted by StartY so the backwards scan below can stop at the first line above the
			// search band.
			List<Line> sortedHorLines = horLines.OrderBy(l => l.StartY).ToList();
			foreach (TextlineContainer container in textlineContainers)
			{
				List<Cluster> clusters = container.Snippets;
				// Snippets are walked right to left; neighbours at clusterIdx - 1 and + 1 limit
				// how far words are stretched.
				for (int clusterIdx = clusters.Count - 1; clusterIdx >= 0; clusterIdx--)
				{
					Cluster cluster = clusters[clusterIdx];
					if (cluster.IsRotated())
					{
						//Don't handle rotated
						continue;
					}

					//Can be seperate line...
					//Look at the area inside and below the box
					//A line that is inside is separate
					int bottom = (cluster.Bottom + container.Bottom) / 2;
					bottom = Math.Max(bottom, cluster.Bottom);
					// Search band from the snippet's vertical middle to below its bottom. Example:
					// snippet top 100, height 30, container bottom 140: bottom = max(135, 130) =
					// 135, so the band runs from 115 to 145.
					Range ySpan = new Range((cluster.Top + (cluster.Height / 2)), bottom + (cluster.Height / 3));
					// Lines are visited from the lowest up; those starting at or below the band's
					// Hi are passed over.
					for (int i = sortedHorLines.Count - 1; i >= 0; i--)
					{
						Line horLine = sortedHorLines[i];
						if (horLine.StartY < ySpan.Lo)
						{
							//Discontinue
							break;
						}

						if (horLine.StartY < ySpan.Hi)
						{
							//Mark words underlined
							int firstWordIndex = -1;
							int lastWordIndex = -1;
							for (int wordIndex = 0; wordIndex < cluster.Words.Count; wordIndex++)
							{
								Word word = cluster.Words[wordIndex];
								int center = (word.Left + (word.Width / 2));
								// A word counts as underlined when its horizontal center lies
								// strictly between the line's ends.
								if (center > horLine.StartX && center < horLine.EndX)
								{
									word.IsUnderlined = true;

									if (firstWordIndex == -1)
									{
										firstWordIndex = wordIndex;
									}

									lastWordIndex = wordIndex;
								}
							}

							if (firstWordIndex > -1)
							{
								//Remove tecken like '-' and '_' to first and last words
								HashSet<int> indxToRemove = new HashSet<int>();

								// Runs of "_" or "-" words at the start and at the end of the
								// underlined range are marked for removal, each scan moving inward
								// until another word is met.
								for (int k = firstWordIndex; k <= lastWordIndex; k++)
								{
									if (!(cluster.Words[k].Text == "_" || cluster.Words[k].Text == "-"))
									{
										break;
									}

									indxToRemove.Add(k);
								}

								for (int k = lastWordIndex; k >= firstWordIndex; k--)
								{
									if (!(cluster.Words[k].Text == "_" || cluster.Words[k].Text == "-"))
									{
										break;
									}

									indxToRemove.Add(k);
								}

								// Words of the underlined range that remain after removal.
								var newWords = new List<Word>();
								for (int k = firstWordIndex; k <= lastWordIndex; k++)
								{
									if (!indxToRemove.Contains(k))
									{
										newWords.Add(cluster.Words[k]);
									}
								}

								//Set size of first and last words
								if (newWords.Count > 0)
								{
									//First
									int minWidth;
									// The first kept word is stretched left to the line start, but
									// not past the right edge of the snippet to its left, and only
									// when the new width is not negative.
									int maxRight = newWords[0].Right;
									minWidth = Math.Min(newWords[0].Left, horLine.StartX);
									if (clusterIdx > 0)
									{
										minWidth = Math.Max(clusters[clusterIdx - 1].Right, minWidth);
									}

									if (maxRight >= minWidth)
									{
										//Set width
										newWords[0].Left = minWidth;
										newWords[0].Width = maxRight - minWidth;
									}

									//Last
									minWidth = newWords[newWords.Count - 1].Left;
									// The last kept word is stretched right to the line end, but
									// not past the next snippet's left edge. Example: word 300 to
									// 350, line ending at 420, next snippet at 400: the width
									// becomes 100.
									maxRight = Math.Max(newWords[newWords.Count - 1].Right, horLine.EndX);
									if (clusterIdx < clusters.Count - 1)
									{
										maxRight = Math.Min(clusters[clusterIdx + 1].Left, maxRight);
									}

									if (maxRight >= minWidth)
									{
										//Set width
										newWords[newWords.Count - 1].Width = maxRight - minWidth;
									}

									cluster.UpdateCoordinatesFromWords();
								}
								else
								{
									//Reset
									firstWordIndex = -1;
								}

								// When every underlined word was an underscore or dash,
								// firstWordIndex was reset above, so after these words are dropped
								// the line is handled below as an empty field.
								if (indxToRemove.Count > 0)
								{
									List<Word> nw = new List<Word>(cluster.Words.Count - indxToRemove.Count);
									for (int wordIndex = 0; wordIndex < cluster.Words.Count; wordIndex++)
									{
										if (!indxToRemove.Contains(wordIndex))
										{
											nw.Add(cluster.Words[wordIndex]);
										}
									}

									cluster.ReplaceWords(nw);
								}
							}

							// No word sits over the line, so it marks a blank field, and a
							// placeholder is inserted into the first word gap that contains the
							// line's midpoint.
							if (firstWordIndex == -1 && cluster.Words.Count > 0)
							{
								//Find a place where to insert Word
								bool dirty = false;
								int middleX = horLine.StartX + ((horLine.EndX - horLine.StartX) / 2);
								List<Word> nw;
								nw = new List<Word>() { cluster.Words[0] };
								// nw is a full copy of the words with any placeholder at its
								// place; it replaces the words only when dirty.
								for (int wordIndex = 1; wordIndex < cluster.Words.Count; wordIndex++)
								{
									if (cluster.Words[wordIndex - 1].Right < middleX && cluster.Words[wordIndex].Left > middleX)
									{
										//Insert here
										dirty = true;
										Word w = new Word("***", TextType.Handwritten, 0);
										w.Left = Math.Max(cluster.Words[wordIndex - 1].Right, horLine.StartX);
										// The placeholder spans the gap clipped to the line's ends
										// and the vertical band both neighbours share;
										// non-positive sizes are raised to 1.
										w.Width = Math.Min(cluster.Words[wordIndex].Left, horLine.EndX) - w.Left;
										w.Top = Math.Max(cluster.Words[wordIndex - 1].Top, cluster.Words[wordIndex].Top);
										w.Height = Math.Min(cluster.Words[wordIndex - 1].Bottom, cluster.Words[wordIndex].Bottom) - w.Top;
										if (w.Width <= 0)
										{
											w.Width = 1;
										}

										if (w.Height <= 0)
										{
											w.Height = 1;
										}

										w.IsUnderlined = true;
										nw.Add(w);
									}

									nw.Add(cluster.Words[wordIndex]);
								}

								// The midpoint may instead lie between this snippet and the next;
								// a placeholder is then appended when the line starts less than
								// one snippet height past this snippet's right edge, spanning to
								// the next snippet or the line end.
								if (clusterIdx < clusters.Count - 1 && cluster.Right < middleX && clusters[clusterIdx + 1].Left > middleX && ((cluster.Right + cluster.Height) > horLine.StartX))
								{
									//Insert last
									dirty = true;
									Word w = new Word("***", TextType.Handwritten, 0);
									w.Left = Math.Max(cluster.Words[cluster.Words.Count - 1].Right, horLine.StartX);
									w.Width = Math.Min(clusters[clusterIdx + 1].Left, horLine.EndX) - w.Left;
									w.Top = cluster.Top;
									w.Height = cluster.Height;
									if (w.Width <= 0)
									{
										w.Width = 1;
									}

									w.IsUnderlined = true;
									nw.Add(w);
								}

								if (dirty)
								{
									cluster.ReplaceWords(nw);
								}
							}
						}
					}
				}
			}

			return textlineContainers;
		}

		/// <summary>
		/// Rebuilds text lines from the page's stored paragraphs. Printed words are grouped by
		/// TextLineIndex, lines whose consecutive words sit on different rows are split, and lines
		/// that look like noise are dropped; the result is sorted by top.
		/// </summary>
		private static List<Cluster> GetTextlinesAsCluster(Page page)
		{
			//Convert paragraphs to textlines
			var result = new List<Cluster>();

			foreach (Paragraph paragraph in page.Paragraphs)
			{
				Cluster c = null;
				int lineIndex = 0;

				for (int si = 0; si < paragraph.Sentences.Count; si++)
				{
					Sentence s = paragraph.Sentences[si];
					for (int wi = 0; wi < s.Words.Count; wi++)
					{
						Word w = s.Words[wi];

						// Handwritten words are dropped here; InsertHandwrittenWords may find them
						// again in the image.
						if (w.TextType == TextType.Handwritten)
						{
							//ignore
							continue;
						}

						// Inverted boxes are given zero width or height.
						if (w.Right < w.Left)
						{
							//From database
							w.Width = 0;
						}

						if (w.Bottom < w.Top)
						{
							//From database
							w.Height = 0;
						}

						// A new cluster starts at each change of TextLineIndex and at each new
						// paragraph, since c and lineIndex are reset per paragraph.
						if (w.TextLineIndex != lineIndex)
						{
							c = null;
							lineIndex = w.TextLineIndex;
						}

						if (c == null)
						{
							c = new Cluster();
							result.Add(c);
						}

						c.AddWord(w);
					}
				}
			}

			//Find text line that is both rotated and not rotated
			//And split into two text lines
			//unrotated (center top to bottom)
			//Rotated ((left to bottom) or (top to right)

			for (int i = 0; i < result.Count; i++)
			{
				Cluster textline = result[i];

				if (textline.Words.Count < 2)
				{
					continue;
				}

				// Consecutive words are compared on their vertical span, or on their horizontal
				// span when the line is rotated.
				bool rot = textline.IsRotated();
				int prevFirst = rot ? textline.Words[0].Left : textline.Words[0].Top;
				int prevLast = rot ? textline.Words[0].Right : textline.Words[0].Bottom;

				//First find two non boxing snippets, that are on top of each other
				for (int j = 1; j < textline.Words.Count; j++)
				{
					int curFirst = rot ? textline.Words[j].Left : textline.Words[j].Top;
					int curLast = rot ? textline.Words[j].Right : textline.Words[j].Bottom;

					// The tolerance is the larger extent of the two words, at least 4. Example:
					// words spanning 100 to 120 and then 200 to 220 give 20, and 200 > 120 + 20,
					// so the line is split before the second word.
					int THRESHOLD = Math.Max(Math.Max(curLast - curFirst, prevLast - prevFirst), 4);

					//Determine if previous and current textline overlaps
					bool isOverlapping = !(curFirst > prevLast + THRESHOLD || curLast + THRESHOLD < prevFirst);
					if (!isOverlapping)
					{
						//New textline, split here
						//Split index j
						var newTextLine1 = new Cluster();
						var newTextLine2 = new Cluster();

						for (int w = 0; w < j; w++)
						{
							newTextLine1.AddWord(textline.Words[w]);
						}

						for (int w = j; w < textline.Words.Count; w++)
						{
							newTextLine2.AddWord(textline.Words[w]);
						}

						// Both halves go to the end of the list, where the outer loop reaches them
						// later, so a half can be split again; the original slot becomes null and
						// is removed below.
						result.Add(newTextLine1);
						result.Add(newTextLine2);
						result[i] = null;
						break;
					}

					prevFirst = curFirst;
					prevLast = curLast;
				}
			}

			//Remove null items and textlines that consist mostly of non alphanumeric noise
			for (int i = result.Count - 1; i >= 0; i--)
			{
				if (result[i] == null)
				{
					result.RemoveAt(i);
					continue;
				}

				// maxWidthNotAlfaNum records the longest letter-or-digit word; a ".", "," or ":"
				// right after such a word is not counted as noise.
				int countAlfaNum = 0;
				int countNoAlfaNum = 0;
				int maxWidthNotAlfaNum = 0;
				bool prevIsAlfaNum = false;
				foreach (var w in result[i].Words)
				{
					if (isAlfaNum(w))
					{
						countAlfaNum++;
						maxWidthNotAlfaNum = Math.Max(maxWidthNotAlfaNum, w.Text.Length);
						prevIsAlfaNum = true;
					}
					else
					{
						if (prevIsAlfaNum && (w.Text == "." || w.Text == "," || w.Text == ":"))
						{
							//Part of numeric value
						}
						else
						{
							countNoAlfaNum++;
						}

						prevIsAlfaNum = false;
					}
				}

				// A line is dropped when noise words outnumber the others and no content word has
				// 3 or more characters. Example: "- - a -" has 1 content word against 3 with
				// length 1, so it is removed.
				if (countNoAlfaNum > countAlfaNum && maxWidthNotAlfaNum < 3)
				{
					result.RemoveAt(i);
				}
			}

			result.Sort((l, r) => l.Top.CompareTo(r.Top));
			return result;
		}

		/// <summary>
		/// Turns each text-line cluster into a container of snippets and merges a line into the
		/// container before it when the two sit side by side on the same row. The last three
		/// distinct containers form the window used to link new snippets to the lines above.
		/// </summary>
		private static List<TextlineContainer> CreateTextlineSnippets(List<Cluster> textlineCluster, PageStatistics pageStatistics)
		{
			List<TextlineContainer> result = new List<TextlineContainer>();
			List<TextlineContainer> previousContainers = new List<TextlineContainer>();

			if (textlineCluster.Count == 0)
			{
				return result;
			}

			const double THRESHOLD_FACTOR = 3;
			// Linking reaches up to three average line heights above a snippet: 20 pixels give 60.
			int verticalThreshold = (int)(pageStatistics.AverageLineHeight * THRESHOLD_FACTOR);
			TextlineContainer currentContainer = null;
			foreach (var textlineCl in textlineCluster)
			{
				TextlineContainer currentTextline = SplitClusterIntoSnippets(textlineCl, previousContainers, verticalThreshold);

				bool isSameParagraph = false;
				// Only the most recent container is compared. Lines whose snippets do not overlap
				// horizontally need little vertical overlap, over 0.08 when the new line lies
				// wholly to the right and over 0.2 otherwise, while lines whose snippets overlap
				// horizontally need over 0.74.
				if (currentContainer != null && currentContainer.OverlapsVertically(currentTextline))
				{
					if (!currentContainer.OverlapsHorizontally(currentTextline))
					{
						if (currentContainer.Right < currentTextline.Left)
						{
							if (currentContainer.GetVerticalPercentageOverlap(currentTextline) > 0.08)
							{
								isSameParagraph = true;
							}
						}
						else
						{
							if (currentContainer.GetVerticalPercentageOverlap(currentTextline) > 0.2)
							{
								isSameParagraph = true;
							}
						}
					}
					else if (currentContainer.GetVerticalPercentageOverlap(currentTextline) > 0.74)
					{
						isSameParagraph = true;
					}
				}

				if (isSameParagraph)
				{
					// A merged line is absorbed into a container already in the window, so the
					// window does not grow.
					currentContainer.Merge(currentTextline);
				}
				else
				{
					result.Add(currentTextline);
					currentContainer = currentTextline;

					previousContainers.Add(currentTextline);
					if (previousContainers.Count > 3)
					{
						previousContainers.RemoveAt(0);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Splits one text line into snippets and returns them in a new container. The separating
		/// gap is twice the mean space width, held between 3 and 5 average character widths. A new
		/// snippet also starts at a word ending left of the previous one, at a vertical jump
		/// between content words, and after a label colon.
		/// </summary>
		private static TextlineContainer SplitClusterIntoSnippets(Cluster tlCluster, List<TextlineContainer> previousContainers, int verticalThreshold)
		{
			const int DEFAULT_INTER_WORD_GAP_SIZE = 20;

			int averageSpaceWidth = DEFAULT_INTER_WORD_GAP_SIZE;
			int sumSpaceGaps = 0;
			int wordSpaceCount = 0;
			int sumTextWidth = tlCluster.Words[0].Width;
			int sumTextChars = tlCluster.Words[0].Text.Length;
			for (int i = 0; i < tlCluster.Words.Count - 1; i++)
			{
				if (tlCluster.Words[i].FollowingWhitespaces.Count > 0)
				{
					wordSpaceCount++;
					int spaceWidth = tlCluster.Words[i + 1].Left - tlCluster.Words[i].Right;
					sumSpaceGaps += spaceWidth;
				}

				sumTextWidth += tlCluster.Words[i + 1].Width;
				sumTextChars += tlCluster.Words[i + 1].Text.Length;
			}

			if (sumSpaceGaps > 0)
			{
				// Only gaps after words that carry following whitespace count; with a non-positive
				// sum the default of 20 stays.
				averageSpaceWidth = sumSpaceGaps / wordSpaceCount;
			}

			int minGapSize = averageSpaceWidth * 2;

			int averageCharacterWidth = sumTextWidth / sumTextChars;
			minGapSize = Math.Min(minGapSize, (averageCharacterWidth * 5));
			// Example: mean space 12 gives 24; 400 pixels of text over 40 characters give a
			// character width of 10, so the limits are 30 to 50 and the gap becomes 30.
			minGapSize = Math.Max(minGapSize, (averageCharacterWidth * 3));

			TextlineContainer result = new TextlineContainer();
			Word previousWord = null;
			Word previousAlfaNumWord = null;
			Cluster currentSnippet = null;
			for (int i = 0; i < tlCluster.Words.Count; i++)
			{
				var currentWord = tlCluster.Words[i];
				bool isLabelColon = false;

				Cluster previousSnippet = null;
				bool prevHasGapToCurrent = false;

				if (previousWord != null)
				{
					if (currentWord.Left - previousWord.Right > minGapSize)
					{
						prevHasGapToCurrent = true;
					}
					else if (currentWord.Right < previousWord.Right)
					{
						//missaligned numeric?
						prevHasGapToCurrent = true;
					}
				}
				else
				{
					prevHasGapToCurrent = true;
				}

				if (isAlfaNum(currentWord))
				{
					if (previousAlfaNumWord != null)
					{
						// Two content words are on different rows when one lies more than a
						// quarter of the taller height above or below the other.
						int h = Math.Max(previousAlfaNumWord.Height, currentWord.Height) / 4;
						if (previousAlfaNumWord.Bottom + h < currentWord.Top || previousAlfaNumWord.Top - h > currentWord.Bottom)
						{
							prevHasGapToCurrent = true;
						}
					}

					previousAlfaNumWord = currentWord;
				}

				// A colon that is not inside a number like "85:2" and not followed by mostly noise
				// closes the current snippet as a label; the colon stays in the label and the next
				// word opens a new snippet.
				if (currentWord.Text == ":" && currentSnippet != null && !IsNumericColon(tlCluster, i) && !IsOCRNoiseColon(tlCluster, i, prevHasGapToCurrent))
				{
					currentSnippet.IsLabel = true;
					previousSnippet = currentSnippet;
					isLabelColon = true;
				}
				else if (prevHasGapToCurrent || currentSnippet == null)
				{
					previousSnippet = currentSnippet;
					currentSnippet = new Cluster();

					// A colon at the very start of the line opens a snippet marked
					// PreviousIsLabel.
					if (currentWord.Text == ":" && i == 0)
					{
						//Only colon first absolute first character in snippet
						//labels has at least one character before the colon.
						//This indicates that the previous snippet is a label for this one,
						//even though the colon can fit into the snippet
						currentSnippet.PreviousIsLabel = true;
					}

					currentSnippet.PreviousHasBigGap = prevHasGapToCurrent;
					result.Snippets.Add(currentSnippet);
				}

				currentSnippet.AddWord(currentWord);
				previousWord = currentWord;

				// A snippet is linked to the lines above once it is closed, so the link uses its
				// final extent; the last snippet is linked after the loop.
				if (previousSnippet != null)
				{
					// Find if the this snippet is connected to text on the line above
					ConnectTextlineSnippets(previousSnippet, previousContainers, verticalThreshold);
				}

				if (isLabelColon)
				{
					currentSnippet = null;
				}
			}

			if (currentSnippet != null)
			{
				// Find if the this snippet is connected to text on the line above
				ConnectTextlineSnippets(currentSnippet, previousContainers, verticalThreshold);
			}

			{//Make label snippets that are overloaded with noise splitted
				Cluster prevSnippet = null;
				for (int i = 0; i < result.Snippets.Count; i++)
				{
					Cluster currentSnippet2 = result.Snippets[i];

					// A label with more than two words directly after another label may hold the
					// first label's value in front; SplitValueItemsFromLabel moves those words
					// into a new snippet inserted before it.
					if (currentSnippet2.IsLabel && currentSnippet2.Words.Count > 2 && prevSnippet != null && prevSnippet.IsLabel)
					{
						//Found label that is preceded by another label
						Cluster valueSnippet = SplitValueItemsFromLabel(currentSnippet2);
						if (valueSnippet != null)
						{
							result.Snippets.Insert(i, valueSnippet);
							//Find if the this snippet is connected to text on the line above
							ConnectTextlineSnippets(valueSnippet, previousContainers, verticalThreshold);
							// The insert shifted the label to i + 1; this step plus the loop's
							// step moves past it.
							i++; // skip value snippets
						}
					}
					prevSnippet = currentSnippet2;
				}
			}
			return result;
		}

		/// <summary>
		/// Letters, digits, numbers, currency symbols, brackets, phrases and handwritten words
		/// count as content; every other type is treated as punctuation or noise by the filters.
		/// </summary>
		private static bool isAlfaNum(Word word)
		{
			return word.TextType == TextType.CurrencySymbol || word.TextType == TextType.Digits || word.TextType == TextType.Letters || word.TextType == TextType.Numbers || word.TextType == TextType.Brackets || word.TextType == TextType.Handwritten || word.TextType == TextType.Phrase;
		}

		/// <summary>
		/// Takes the latest split point any of the three searches finds, moves the words up to and
		/// including it into a new snippet and removes them from the label. Returns null when no
		/// search finds one.
		/// </summary>
		private static Cluster SplitValueItemsFromLabel(Cluster snippet)
		{
			//Only called for labels
			int valuePosition = FindNumericSplitPositionInLabel(snippet);
			int valuePosition1 = FindCaptialCaseSplitPositionInLabel(snippet);
			int valuePosition2 = FindCommaSplitPositionInLabel(snippet);

			int foundPos = -1;
			foundPos = Math.Max(foundPos, valuePosition);
			foundPos = Math.Max(foundPos, valuePosition1);
			foundPos = Math.Max(foundPos, valuePosition2);

			if (foundPos > -1)
			{
				//Split
				Cluster res = new Cluster();
				for (int wordIndex = 0; wordIndex <= foundPos; wordIndex++)
				{
					res.AddWord(snippet.Words[wordIndex]);
				}

				snippet.RemoveStartWords(foundPos + 1);
				return res;
			}

			return null;
		}

		/// <summary>
		/// Scans backwards from the second-to-last word: a Letters word must be passed first, then
		/// the first Digits word with more than one character is the split. Example: "12 Due date
		/// :" passes "date" and returns 0, so "12" is split off.
		/// </summary>
		private static int FindNumericSplitPositionInLabel(Cluster snippet)
		{
			//abc46

			bool first = false;
			for (int wordIndex = snippet.Words.Count - 2; wordIndex >= 0; wordIndex--)
			{
				Word w = snippet.Words[wordIndex];//before last word
				if (!first)
				{
					//skip the last to not catch OCR noises as label
					if (w.TextType == TextType.Letters)
					{
						first = true;
					}
				}
				else if (w.TextType == TextType.Digits && w.Text.Length > 1)
				{
					return wordIndex;
				}
			}

			return -1;
		}

		/// <summary>
		/// Same backwards scan, with a "," word as the split. Example: "Smith , Due date :" passes
		/// "date" and returns 1, so "Smith ," is split off.
		/// </summary>
		private static int FindCommaSplitPositionInLabel(Cluster snippet)
		{
			//comma ,
			bool first = false;
			for (int wordIndex = snippet.Words.Count - 2; wordIndex >= 0; wordIndex--)
			{
				Word w = snippet.Words[wordIndex];//before last word
				if (!first)
				{
					//skip the last to not catch OCR noises as label
					if (w.TextType == TextType.Letters)
					{
						first = true;
					}
				}
				else if (w.Text == ",")
				{
					return wordIndex;
				}
			}

			return -1;
		}

		/// <summary>
		/// Scans backwards for an UpperCase word, then returns the nearest CapitalCase word before
		/// it; that word ends the front part.
		/// </summary>
		private static int FindCaptialCaseSplitPositionInLabel(Cluster snippet)
		{
			//ComputervisionNoGui Application failure

			bool first = false;
			for (int wordIndex = snippet.Words.Count - 2; wordIndex >= 0; wordIndex--)
			{
				CharacterCasing cc = snippet.Words[wordIndex].CharacterCasing;

				//skip the last to not catch OCR noises as label

				if (!first)
				{
					if (cc == CharacterCasing.UpperCase)
					{
						first = true;
					}
				}
				else if (cc == CharacterCasing.CapitalCase)
				{
					return wordIndex;
				}
			}

			return -1;
		}

		/// <summary>
		/// Splits snippets where a word starts on the page's dominant left margin after a wide gap.
		/// Left edges in the left sixth of the page are counted in 8-pixel slots. Example: page
		/// width 2400 gives a zone of 400 and 52 slots, and a word at x 101 falls in slot 13.
		/// </summary>
		private static List<TextlineContainer> SplitSnippetsAtLeftMargin(List<TextlineContainer> textlineSnippets, PageStatistics pageStatistics)
		{
			const double POSITION_SIMILARITY_THRESHOLD_DIV = 8d; // Nr of pixels
			int maxLeftMargin = pageStatistics.PageWidth / 6;
			int numPositionSlots = (maxLeftMargin / (int)POSITION_SIMILARITY_THRESHOLD_DIV) + 2;
			int[] leftPositions = new int[numPositionSlots];
			// Collect word left positions
			foreach (var textlineContainer in textlineSnippets)
			{
				foreach (var snippet in textlineContainer.Snippets)
				{
					foreach (var word in snippet.Words)
					{
						if (word.Left < maxLeftMargin)
						{
							int index = (int)Math.Round(word.Left / POSITION_SIMILARITY_THRESHOLD_DIV);
							leftPositions[index]++;
						}
					}
				}
			}

			// Find left position histogram peak
			int maxValue = 0;
			int maxValueIndex = 0;
			for (int i = 0; i < leftPositions.Length; ++i)
			{
				if (maxValue < leftPositions[i])
				{
					maxValue = leftPositions[i];
					maxValueIndex = i;
				}
			}

			int nTextLines = textlineSnippets.Count;
			// The peak slot needs more than 7 words and more than a quarter of the line count, or
			// nothing is split.
			if (maxValue <= 7 || maxValue <= nTextLines / 4)
			{
				// Not enough words aligned
				return textlineSnippets;
			}

			List<TextlineContainer> previousContainers = new List<TextlineContainer>();

			// Loop through all snippets to find left margin words and splits
			int verticalThreshold = pageStatistics.AverageLineHeight * 3;
			foreach (var textlineContainer in textlineSnippets)
			{
				// Snippets are walked from last to first so inserts at snippetIndex never move a
				// snippet still to be visited.
				for (int snippetIndex = textlineContainer.Snippets.Count - 1; snippetIndex >= 0; snippetIndex--)
				{
					var snippet = textlineContainer.Snippets[snippetIndex];
					// Find word that have "gap" (more than a word height) before it (left margin split)
					for (int wordIndex = 1; wordIndex < snippet.Words.Count; wordIndex++)
					{
						Word currentWord = snippet.Words[wordIndex];
						Word prevWord = snippet.Words[wordIndex - 1];
						int gapWidth = currentWord.Left - prevWord.Right;
						// The gap must exceed the taller word height, and the word's left edge
						// must lie less than two slots, 16 pixels, from the peak slot's position.
						if (gapWidth > Math.Max(currentWord.Height, prevWord.Height) &&
							Math.Abs((double)currentWord.Left / POSITION_SIMILARITY_THRESHOLD_DIV - maxValueIndex) < 2)
						{
							// Split the snippet where currentWord is located, to create a new snippet with currentWord as first word
							Cluster firstPart = new Cluster();
							Cluster secondPart = new Cluster();
							for (int k = 0; k < wordIndex; k++)
							{
								firstPart.AddWord(snippet.Words[k]);
							}

							for (int k = wordIndex; k < snippet.Words.Count; k++)
							{
								secondPart.AddWord(snippet.Words[k]);
							}

							// Add the new snippets and remove the old ones
							textlineContainer.Snippets.Insert(snippetIndex, secondPart);
							// Inserting the second part and then the first at the same index puts
							// them in order ahead of the old snippet, which is then removed by
							// reference.
							textlineContainer.Snippets.Insert(snippetIndex, firstPart);
							textlineContainer.Snippets.Remove(snippet);
							// The old snippet is dropped from SnippetsBelow lists in the window
							// before both halves are linked again; only one split is made per
							// snippet.
							foreach (var prevContainer in previousContainers)
							{
								foreach (var s in prevContainer.Snippets)
								{
									s.SnippetsBelow.Remove(snippet);
								}
							}

							ConnectTextlineSnippets(firstPart, previousContainers, verticalThreshold);
							ConnectTextlineSnippets(secondPart, previousContainers, verticalThreshold);

							// Exit loop (since we are modifying the loop variable snippet
							break;
						}
					}
				}

				previousContainers.Add(textlineContainer);
				if (previousContainers.Count > 3)
				{
					previousContainers.RemoveAt(0);
				}
			}

			return textlineSnippets;
		}

		/// <summary>
		/// Splits a snippet into the words before a ")", the ")" alone, and the words after it,
		/// when a ")" in one of the two lines above or below overlaps it horizontally, such as
		/// stacked list markers "a)" and "b)".
		/// </summary>
		private static List<TextlineContainer> SplitSnippetsAtParenthesis(List<TextlineContainer> textlineSnippets, PageStatistics pageStatistics)
		{
			List<TextlineContainer> previousContainers = new List<TextlineContainer>(4);

			int verticalThreshold = pageStatistics.AverageLineHeight * 3;
			for (int containerIndex = 0; containerIndex < textlineSnippets.Count; containerIndex++)
			{
				TextlineContainer container = textlineSnippets[containerIndex];
				for (int snippetIndex = container.Snippets.Count - 1; snippetIndex >= 0; snippetIndex--)
				{
					//Loop through words
					var snippet = container.Snippets[snippetIndex];
					if (snippet.Words.Count < 2)
					{
						//Nothing to split at
						continue;
					}

					for (int wordIndex = 0; wordIndex < snippet.Words.Count; wordIndex++)
					{
						Word currentWord = snippet.Words[wordIndex];

						// A "(" ends work on this snippet, and setting snippetIndex to 0 also ends
						// the loop over the line's remaining snippets to the left.
						if (currentWord.Text == "(")
						{
							//not split any more because nothing
							//can be transferred to label
							snippetIndex = 0;
							break;
						}

						if (currentWord.Text == ")")
						{
							//Check if it is overlapping a label
							bool isOverlapping = false;
							// Looks at up to two lines above and then up to two lines below.
							for (int line = containerIndex - 1; line >= Math.Max(0, containerIndex - 2); line--)
							{
								if (isOverlappingParenthesis(textlineSnippets[line], currentWord))
								{
									isOverlapping = true;
									break;
								}
							}

							for (int line = containerIndex + 1; line < Math.Min(textlineSnippets.Count, containerIndex + 3); line++)
							{
								if (isOverlappingParenthesis(textlineSnippets[line], currentWord))
								{
									isOverlapping = true;
									break;
								}
							}

							//assign words to new snippets
							if (isOverlapping)
							{
								// Parts are inserted at snippetIndex in the order last, middle,
								// first, so they end up left to right ahead of the old snippet,
								// which is then removed; empty first or last parts are not
								// created.
								Cluster firstPart = null;
								Cluster middlePart = new Cluster();
								Cluster lastPart = null;
								if (wordIndex < snippet.Words.Count - 1)
								{
									lastPart = new Cluster();
									for (int k = wordIndex + 1; k < snippet.Words.Count; k++)
									{
										lastPart.AddWord(snippet.Words[k]);
									}

									container.Snippets.Insert(snippetIndex, lastPart);
								}

								middlePart.AddWord(currentWord);
								container.Snippets.Insert(snippetIndex, middlePart);

								if (wordIndex > 0)
								{
									firstPart = new Cluster();
									for (int k = 0; k < wordIndex; k++)
									{
										firstPart.AddWord(snippet.Words[k]);
									}
									container.Snippets.Insert(snippetIndex, firstPart);
								}

								container.Snippets.Remove(snippet);
								foreach (var prevContainer in previousContainers)
								{
									foreach (var s in prevContainer.Snippets)
									{
										s.SnippetsBelow.Remove(snippet);
									}
								}

								ConnectTextlineSnippets(middlePart, previousContainers, verticalThreshold);
								if (firstPart != null) ConnectTextlineSnippets(firstPart, previousContainers, verticalThreshold);
								if (lastPart == null) break;
								ConnectTextlineSnippets(lastPart, previousContainers, verticalThreshold);
								break;
							}
						}
					}
				}

				previousContainers.Add(container);
				if (previousContainers.Count > 3)
				{
					previousContainers.RemoveAt(0);
				}
			}

			return textlineSnippets;
		}

		/// <summary>
		/// True when a ")" of the line overlaps the given one horizontally; reading the line's
		/// words in order, the first "(" met ends the search with false.
		/// </summary>
		private static bool isOverlappingParenthesis(TextlineContainer line, Word parenthesis)
		{
			foreach (Cluster snippet in line.Snippets)
			{
				foreach (Word word in snippet.Words)
				{
					if (word.Text == "(")
					{
						return false;
					}
					else if (word.Text == ")")
					{
						if(word.Right > parenthesis.Left && word.Left < parenthesis.Right)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Splits each snippet crossed by a vertical line at the word gap the line passes through.
		/// Snippets are walked from last to first, and after a split only the left part is tested
		/// against the remaining lines.
		/// </summary>
		private static List<TextlineContainer> SplitSnippetsByVertLines(List<TextlineContainer> textlineSnippets, PageStatistics pageStatistics, IList<Line> verLines)
		{
			List<TextlineContainer> previousContainers = new List<TextlineContainer>();
 
			int verticalThreshold = pageStatistics.AverageLineHeight * 3;

			foreach (var textlineContainer in textlineSnippets)
			{
				for (int snippetIndex = textlineContainer.Snippets.Count - 1; snippetIndex >= 0; snippetIndex--)
				{
					//Loop through snippets in line
					Cluster snippet = textlineContainer.Snippets[snippetIndex];
					foreach (Line line in verLines)
					{
						int x = SnippetAndLineIntersectionX(snippet, line);
						if (x >= 0)
						{
							//Intersection with line
							for (int wordIndex = 1; wordIndex < snippet.Words.Count; wordIndex++)
							{
								Word currentWord = snippet.Words[wordIndex];
								Word prevWord = snippet.Words[wordIndex - 1];
								// The split goes before the first word that starts at or right of
								// the crossing while the word before it ends at or left of it; a
								// line crossing through a word splits nothing.
								if (currentWord.Left >= x && prevWord.Right <= x)
								{
									// Split the snippet where currentWord is located, to create a new snippet with currentWord as first word
									Cluster firstPart = new Cluster();
									Cluster secondPart = new Cluster();
									for (int k = 0; k < wordIndex; k++)
									{
										firstPart.AddWord(snippet.Words[k]);
									}

									for (int k = wordIndex; k < snippet.Words.Count; k++)
									{
										secondPart.AddWord(snippet.Words[k]);
									}

									// Add the new snippets and remove the old
									textlineContainer.Snippets.Insert(snippetIndex, secondPart);
									textlineContainer.Snippets.Insert(snippetIndex, firstPart);
									textlineContainer.Snippets.Remove(snippet);
									foreach (var prevContainer in previousContainers)
									{
										foreach (var s in prevContainer.Snippets)
										{
											s.SnippetsBelow.Remove(snippet);
										}
									}

									ConnectTextlineSnippets(firstPart, previousContainers, verticalThreshold);
									ConnectTextlineSnippets(secondPart, previousContainers, verticalThreshold);
									snippet = firstPart;

									// Break out of the loop since loop var is changed
									break;
								}
							}
						}
					}
				}

				previousContainers.Add(textlineContainer);
				if (previousContainers.Count > 3)
				{
					previousContainers.RemoveAt(0);
				}
			}

			return textlineSnippets;
		}

		/// <summary>
		/// Returns the x where the line crosses the snippet's vertical middle, or -1. The snippet
		/// must reach into the line's x-range (touching does not count), and the middle must lie
		/// strictly between StartY and EndY, so a line with StartY not below EndY returns -1 before
		/// any division.
		/// </summary>
		private static int SnippetAndLineIntersectionX(Cluster snippet, Line line)
		{
			//See if the line part fit into the area of the horizontal or vertical
			if ((snippet.Right <= line.StartX && snippet.Right <= line.EndX) ||
				(snippet.Left >= line.StartX && snippet.Left >= line.EndX))
			{
				//Outside x-wise
				return -1;
			}

			int y = snippet.Top + (snippet.Height / 2);
			if (y <= line.StartY || y >= line.EndY)
			{
				return -1;
			}

			// Slanted lines are interpolated at y. Example: a line from (100, 0) to (110, 100) at
			// y 50 gives 100 + 50 * 10 / 100 = 105.
			if (line.StartX == line.EndX)
			{
				//Exact
				return line.StartX;
			}
			else if (line.StartX > line.EndX)
			{
				//Diagonal
				return line.EndX + ((line.EndY - y) * (line.StartX - line.EndX) / (line.EndY - line.StartY));
			}
			else
			{
				//Diagonal
				return line.StartX + ((y - line.StartY) * (line.EndX - line.StartX) / (line.EndY - line.StartY));
			}
		}

		/// <summary>
		/// Tests the whole line's box against the line with inclusive edges, without computing the
		/// crossing x.
		/// </summary>
		private static bool TextLineAndVerLineIntersect(TextlineContainer textLine, Line verline)
		{
			int left = textLine.Left;
			int right = textLine.Right;
			if ((right < verline.StartX && right < verline.EndX) || (left > verline.StartX && left > verline.EndX))
			{
				return false;
			}

			int top = textLine.Top;
			int bottom = textLine.Bottom;

			//y between top and bottom
			int middle = top + (bottom - top) / 2;
			if (middle < verline.StartY || middle > verline.EndY)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// True when the horizontal line lies within the box vertically and spans the box's whole
		/// x-range.
		/// </summary>
		private static bool BoxAndHorLineIntersect(int left, int top, int right, int bottom, Line horline)
		{
			if ((bottom < horline.StartY && bottom < horline.EndY) || (top > horline.StartY && top > horline.EndY))
			{
				return false;
			}

			if (left < horline.StartX || right > horline.EndX)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Splits each group of three or more lines into clusters of snippets joined by areNear,
		/// using union-find over every pair. When more than one cluster results, each becomes its
		/// own group keeping the original line order, with empty lines left out; smaller groups and
		/// single-cluster groups pass unchanged.
		/// </summary>
		private static List<List<TextlineContainer>> ClusterSnippets(List<List<TextlineContainer>> inputParagraphs, PageStatistics pageStatistics)
		{
			//Iterate through paragraphs in page and cluster snippets
			List<List<TextlineContainer>> finalResult = new List<List<TextlineContainer>>();

			// Example: a page width of 2400 lets snippets on the same row be up to 299 pixels
			// apart.
			int horThreshold = pageStatistics.PageWidth / 8; // 1/8 of page width

			foreach (var paragraph in inputParagraphs)
			{
				//one pargraph
				if (paragraph.Count < 3)
				{
					finalResult.Add(paragraph);
					continue;
				}

				List<Cluster> cls = new List<Cluster>();
				foreach (var textline in paragraph)
				{
					//one textline
					cls.AddRange(textline.Snippets);
				}

				DisjointSets ds = new DisjointSets(cls.Count);

				for (int si = 0; si < cls.Count; si++)
				{
					//one snippet
					Cluster snippet = cls[si];
					for (int otherIdx = si + 1; otherIdx < cls.Count; otherIdx++)
					{
						//loop through other snippets
						Cluster other = cls[otherIdx];
						if (areNear(snippet, other, horThreshold))
						{
							ds.Union(si, otherIdx);
						}
					}
				}

				Dictionary<int, TextlineContainer> containers = new Dictionary<int, TextlineContainer>();
				for (int si = 0; si < cls.Count; si++)
				{
					int key = ds.FindSet(si);

					if (containers.ContainsKey(key))
					{
						containers[key].Snippets.Add(cls[si]);
					}
					else
					{
						TextlineContainer tc = new TextlineContainer();
						tc.Snippets.Add(cls[si]);
						containers.Add(key, tc);
					}
				}

				if (containers.Count == 1)
				{
					finalResult.Add(paragraph);
				}
				else
				{
					foreach (var tc in containers.Values)
					{
						List<TextlineContainer> snippetsPerLine = new List<TextlineContainer>(paragraph.Count);
						foreach (TextlineContainer org in paragraph)
						{
							snippetsPerLine.Add(new TextlineContainer());
						}

						foreach (var sn in tc.Snippets)
						{
							bool found = false;
							for (int pInd = 0; pInd < paragraph.Count; pInd++)
							{
								foreach (Cluster sn2 in paragraph[pInd].Snippets)
								{
									if (sn2 == sn)
									{
										snippetsPerLine[pInd].Snippets.Add(sn);
										found = true;
										break;
									}
								}

								if (found)
								{
									break;
								}
							}

							if (!found)
							{
								throw new Exception("invalid snippet");
							}
						}

						finalResult.Add(snippetsPerLine.Where(r => r.Snippets.Count > 0).ToList());
					}
				}
			}

			return finalResult;
		}

		/// <summary>
		/// Snippets that overlap vertically are near when their horizontal gap is under
		/// horThreshold; any pair is also near when both gaps are under twice the taller height.
		/// Example: heights 20 and 18 give 40, so snippets 30 apart both ways are near.
		/// </summary>
		private static bool areNear(Cluster snippet1, Cluster snippet2, int horThreshold)
		{
			int verticalThreshold = Math.Max(snippet1.Height, snippet2.Height) * 2;
			int hg;
			if (snippet1.Right <= snippet2.Left)
			{
				hg = snippet2.Left - snippet1.Right;
			}
			else if (snippet2.Right <= snippet1.Left)
			{
				hg = snippet1.Left - snippet2.Right;
			}
			else
			{
				hg = 0;
			}

			int vg;
			if (snippet1.Bottom <= snippet2.Top)
			{
				vg = snippet2.Top - snippet1.Bottom;
			}
			else if (snippet2.Bottom <= snippet1.Top)
			{
				vg = snippet1.Top - snippet2.Bottom;
			}
			else
			{
				//Same textline

				vg = 0;
				if (hg < horThreshold)
				{//Same textline but near
					return true;
				}
			}

			if (hg < verticalThreshold && vg < verticalThreshold)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Removes noise snippets that stand alone on their line and empty snippets, clears links
		/// to them from SnippetsBelow, and drops lines left without snippets; the list is changed
		/// in place.
		/// </summary>
		private static List<TextlineContainer> CleanupSnippets(List<TextlineContainer> textlineSnippets)
		{
			HashSet<Cluster> remove = new HashSet<Cluster>();

			//Remove snippets that include numbers separated by dots and comma

			foreach (var textline in textlineSnippets)
			{
				for (int si = 0; si < textline.Snippets.Count; si++)
				{
					Cluster sn = textline.Snippets[si];

					int countAlfaNum = 0;
					int countNoAlfaNum = 0;
					int maxWidthNotAlfaNum = 0;
					bool prevIsAlfaNum = false;
					foreach (var w in sn.Words)
					{
						if (isAlfaNum(w))
						{
							countAlfaNum++;
							maxWidthNotAlfaNum = Math.Max(maxWidthNotAlfaNum, w.Text.Length);
							prevIsAlfaNum = true;
						}
						else
						{
							if (prevIsAlfaNum && (w.Text == "." || w.Text == "," || w.Text == ":"))
							{
								//Part of numeric value
							}
							else
							{
								countNoAlfaNum++;
							}

							prevIsAlfaNum = false;
						}
					}

					// Same noise test as GetTextlinesAsCluster, per snippet. A noisy snippet is
					// removed only when both neighbours on the line are more than four line
					// heights away, a missing neighbour counting as infinitely far. Example: line
					// height 20 gives 80.
					if (countNoAlfaNum > countAlfaNum && maxWidthNotAlfaNum < 3)
					{
						//Has no match on right or left
						//Remove
						int leftTest = si == 0 ? int.MaxValue : (sn.Left - textline.Snippets[si - 1].Right);
						int rightTest = si == textline.Snippets.Count - 1 ? int.MaxValue : (textline.Snippets[si + 1].Left - sn.Right);

						int maxHor = (textline.Bottom - textline.Top) * 4;

						if (leftTest > maxHor && rightTest > maxHor)
						{
							remove.Add(sn);
						}
					}

					//And last move empty snippets
					if (sn.Words.Count == 0)
					{
						remove.Add(sn);
					}
				}
			}

			if (remove.Count > 0)
			{
				//Remove
				foreach (var textline in textlineSnippets)
				{
					for (int si = textline.Snippets.Count - 1; si >= 0; si--)
					{
						//Snippet
						if (remove.Contains(textline.Snippets[si]))
						{
							textline.Snippets.RemoveAt(si);
						}
						else
						{
							//For each snippet
							Cluster sn = textline.Snippets[si];
							for (int lineIdx = sn.SnippetsBelow.Count - 1; lineIdx >= 0; lineIdx--)
							{
								//Below
								if (remove.Contains(sn.SnippetsBelow[lineIdx]))
								{
									sn.SnippetsBelow.RemoveAt(lineIdx);
								}
							}
						}
					}
				}

				//Then remove empty lines
				for (int i = textlineSnippets.Count - 1; i >= 0; i--)
				{
					if (textlineSnippets[i].Snippets.Count == 0)
					{
						textlineSnippets.RemoveAt(i);
					}
				}
			}

			return textlineSnippets;
		}

		/// <summary>
		/// Copies each container's snippet list; the snippets themselves are shared.
		/// </summary>
		private static List<TextlineContainer> clone(List<TextlineContainer> textlineSnippets)
		{
			var res = new List<TextlineContainer>(textlineSnippets.Count);
			foreach (var tc in textlineSnippets)
			{
				res.Add(tc.Clone());
			}

			return res;
		}

		private static bool hasBoxes(LinesAndBoxes linesBoxes)
		{
			if (linesBoxes == null || linesBoxes.Boxes == null || linesBoxes.Boxes.Count == 0)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Each box collects the snippets lying wholly inside it from lines that overlap it
		/// vertically; a snippet goes to the first box in Boxes order that holds it. Collected
		/// snippets are removed from textlineSnippets with their links, and each box's lines become
		/// paragraphs of their own.
		/// </summary>
		private static List<Paragraph> GetBoxedParagraphs(List<TextlineContainer> textlineSnippets, LinesAndBoxes linesBoxes, PageStatistics pageStatistics)
		{
			var paragraphs = new List<Paragraph>();

			if (!hasBoxes(linesBoxes))
			{
				return paragraphs;
			}

			HashSet<Cluster> sel = new HashSet<Cluster>();

			List<List<TextlineContainer>> paragraphsTextlines = new List<List<TextlineContainer>>(linesBoxes.Boxes.Count);

			//For each box
			foreach (var box in linesBoxes.Boxes)
			{
				List<TextlineContainer> tcs = new List<TextlineContainer>();
				foreach (var textline in textlineSnippets)
				{
					if (textline.Bottom >= box.Top && textline.Top <= box.Bottom)
					{
						TextlineContainer insideBox = new TextlineContainer();
						foreach (var snippet in textline.Snippets)
						{
							//Snippet is completely inside the box
							if (snippet.Left >= box.Left && snippet.Right <= box.Right && snippet.Top >= box.Top && snippet.Bottom <= box.Bottom
								&& !sel.Contains(snippet))
							{
								insideBox.Snippets.Add(snippet);
								sel.Add(snippet);
							}
						}

						if (insideBox.Snippets.Count > 0)
						{
							tcs.Add(insideBox);
						}
					}
				}

				if (tcs.Count > 0)
				{
					paragraphsTextlines.Add(tcs);
				}
			}

			if (sel.Count > 0)
			{
				foreach (var textline in textlineSnippets)
				{
					for (int i = textline.Snippets.Count - 1; i >= 0; i--)
					{
						//Snippet
						if (sel.Contains(textline.Snippets[i]))
						{
							textline.Snippets.RemoveAt(i);
						}
						else
						{
							//For each snippet
							Cluster snippet = textline.Snippets[i];
							for (int lineIdx = snippet.SnippetsBelow.Count - 1; lineIdx >= 0; lineIdx--)
							{
								//Below
								if (sel.Contains(snippet.SnippetsBelow[lineIdx]))
								{
									snippet.SnippetsBelow.RemoveAt(lineIdx);
								}
							}
						}
					}
				}

				//Then remove empty lines
				for (int i = textlineSnippets.Count - 1; i >= 0; i--)
				{
					if (textlineSnippets[i].Snippets.Count == 0)
					{
						textlineSnippets.RemoveAt(i);
					}
				}
			}

			// Box groups are classified only among themselves, so table-column detection compares
			// boxes with each other.
			paragraphs = CreateParagraphsFromTextlineSnippets(paragraphsTextlines, pageStatistics);
			return paragraphs;
		}

		/// <summary>
		/// Word rectangles used to blank the image before blob detection.
		/// </summary>
		private static List<BoundingRectangle> createRectanglesFromWords(List<Cluster> textlineCluster)
		{
			List<BoundingRectangle> rects = new List<BoundingRectangle>();

			foreach (var textlind in textlineCluster)
			{
				foreach (var word in textlind.Words)
				{
					rects.Add(new BoundingRectangle() { Left = word.Left, Top = word.Top, Width = word.Width, Height = word.Height });
				}
			}

			return rects;
		}

		/// <summary>
		/// Converts each non-empty container into a TextLine, indexed from 0 in order. Adjacent
		/// snippets are joined into one TextSnippet unless the later one opened after a big gap or
		/// IsSameParagraph rejects the pair.
		/// </summary>
		private static List<TextLine> ConvertTextLines(List<TextlineContainer> textlineSnippets)
		{
			List<TextLine> res = new List<TextLine>(textlineSnippets.Count);
			int index = 0;
			foreach (var textlineContainer in textlineSnippets)
			{
				if (textlineContainer.Snippets.Count == 0)
				{
					continue;
				}

				var snippets = new List<TextSnippet>(textlineContainer.Snippets.Count);
				Cluster previousCluster = null;
				int snippetLeft = int.MaxValue;
				int snippetRight = int.MinValue;
				int snippetTop = int.MaxValue;
				int snippetBottom = int.MinValue;
				List<Word> words = new List<Word>();

				foreach (var snippet in textlineContainer.Snippets)
				{
					if (previousCluster != null)
					{
						if (snippet.PreviousHasBigGap || !snippet.IsSameParagraph(previousCluster))
						{
							snippets.Add(new TextSnippet(words) { Left = snippetLeft, Top = snippetTop, Width = snippetRight - snippetLeft, Height = snippetBottom - snippetTop });
							snippetLeft = int.MaxValue;
							snippetRight = int.MinValue;
							snippetTop = int.MaxValue;
							snippetBottom = int.MinValue;
							words = new List<Word>();
						}
					}

					words.AddRange(snippet.Words);
					snippetLeft = Math.Min(snippetLeft, snippet.Left);
					snippetTop = Math.Min(snippetTop, snippet.Top);
					snippetRight = Math.Max(snippetRight, snippet.Right);
					snippetBottom = Math.Max(snippetBottom, snippet.Bottom);
					previousCluster = snippet;
				}

				snippets.Add(new TextSnippet(words) { Left = snippetLeft, Top = snippetTop, Width = snippetRight - snippetLeft, Height = snippetBottom - snippetTop });

				TextLine textLine = new TextLine(snippets);
				textLine.Left = textlineContainer.Left;
				textLine.Top = textlineContainer.Top;
				textLine.Width = textlineContainer.Right - textLine.Left;
				textLine.Height = textlineContainer.Bottom - textLine.Top;
				textLine.Index = index++;

				res.Add(textLine);
			}

			return res;
		}

		/// <summary>
		/// True for a colon between two Digits words with no whitespace around it, as in "85:2"; a
		/// colon at either end of the line is never numeric.
		/// </summary>
		private static bool IsNumericColon(Cluster tlCluster, int wordIndex)
		{
			if (wordIndex <= 0 || wordIndex >= tlCluster.Words.Count - 1)
			{
				return false;
			}

			Word w0 = tlCluster.Words[wordIndex - 1];
			Word wc = tlCluster.Words[wordIndex];
			Word w1 = tlCluster.Words[wordIndex + 1];

			//There should not be any space
			if (w0.FollowingWhitespaces.Count > 0 || wc.FollowingWhitespaces.Count > 0)
			{
				return false;
			}

			if (w0.TextType == TextType.Digits && w1.TextType == TextType.Digits)
			{
				//Value separator '85:2'
				return true;
			}

			return false;
		}

		/// <summary>
		/// Counts as noise only when a big gap preceded the colon and the words after it are mostly
		/// not content words.
		/// </summary>
		private static bool IsOCRNoiseColon(Cluster tlCluster, int wordIndex, bool prevIsBigGap)
		{
			if (!prevIsBigGap)
			{
				//No gap
				return false;
			}

			if (wordIndex <= 0 || wordIndex >= tlCluster.Words.Count - 1)
			{
				return false;
			}

			int noAlfaNum = 0;
			int countAlfaNum = 0;
			for (int i = wordIndex + 1; i < tlCluster.Words.Count; i++)
			{
				if (isAlfaNum(tlCluster.Words[i]))
				{
					countAlfaNum++;
				}
				else
				{
					noAlfaNum++;
				}
			}

			if (noAlfaNum > countAlfaNum)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Links currentSnippet under snippets of the nearest previous line that has any match,
		/// newest first. A match overlaps horizontally and ends less than verticalThreshold above
		/// the snippet's top; vertically overlapping snippets also match. Example: threshold 60,
		/// prior bottom 200, top 250: 50, linked.
		/// </summary>
		private static void ConnectTextlineSnippets(Cluster currentSnippet, List<TextlineContainer> previousContainers, int verticalThreshold)
		{
			// Loop through previous container in reverse order to find which cluster that is directly above the current snippet
			for (int prevIndex = previousContainers.Count - 1; prevIndex >= 0; prevIndex--)
			{
				bool overlapFound = false;

				// Loop cluster in prev container
				TextlineContainer prevContainer = previousContainers[prevIndex];
				for (int snippetIndex = 0; snippetIndex < prevContainer.Snippets.Count; snippetIndex++)
				{
					var prevSnippet = prevContainer.Snippets[snippetIndex];

					// Check for x overlap
					if (currentSnippet.Left < prevSnippet.Right && currentSnippet.Right > prevSnippet.Left)
					{
						// Check vertical distance
						if (currentSnippet.Top - prevSnippet.Bottom < verticalThreshold)
						{
							overlapFound = true;
							prevSnippet.SnippetsBelow.Add(currentSnippet);
						}
					}
				}

				if (overlapFound)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Splits each group into columns at vertical gutters shared by its lines. Candidate
		/// gutters are the gaps between snippets, trimmed by every snippet falling into or across
		/// them; the surviving gutters cut the group into bands through CreateVerticalParagraph.
		/// </summary>
		private static List<List<TextlineContainer>> SplitTextlinesVertically(List<List<TextlineContainer>> textliness)
		{
			List<List<TextlineContainer>> final = new List<List<TextlineContainer>>();
			foreach (List<TextlineContainer> textlines in textliness)
			{
				//Try to align textlines in paragraph vertically
				List<Range> snippetEdges = new List<Range>();

				//Find left and right edges, only alignment with same text lines
				int groupLeft = int.MinValue;
				int groupRight = int.MaxValue;
				foreach (TextlineContainer textline in textlines)
				{
					for (int i = 1; i < textline.Snippets.Count; i++)
					{
						int wordRight = textline.Snippets[i - 1].Right;
						int wordLeft = textline.Snippets[i].Left;
						// A gap after a label is a candidate only when it is at least three line
						// heights wide.
						if (!textline.Snippets[i - 1].IsLabel || (wordLeft - wordRight) >= ((textline.Bottom - textline.Top) * 3))
						{
							snippetEdges.Add(new Range((wordRight), (wordLeft)));
						}
					}

					if (groupLeft < textline.Left)
					{
						groupLeft = textline.Left;
					}

					if (groupRight > textline.Right)
					{
						groupRight = textline.Right;
					}
				}

				// groupLeft ends as the largest line left and groupRight as the smallest right;
				// when some line ends before another starts, the space between is a candidate too.
				if (groupRight < groupLeft)
				{
					snippetEdges.Add(new Range((groupRight), (groupLeft)));
				}

				//Remove onverlapping edges
				foreach (TextlineContainer textline in textlines)
				{
					foreach (Cluster snippet in textline.Snippets)
					{
						for (int r = 0; r < snippetEdges.Count; r++)
						{
							// A snippet wholly inside a gutter cuts it at its left edge; for
							// non-labels the part right of the snippet is appended as a new
							// candidate, which this loop visits too. Zero-width snippets on a
							// gutter edge are ignored.
							if (snippetEdges[r].Lo <= snippet.Left && snippetEdges[r].Hi >= snippet.Right)
							{
								//Beware of invalid snippets (columns of spotty (':') characters) at the edge
								if (snippet.Width == 0 && (snippet.Left == snippetEdges[r].Lo || snippet.Left == snippetEdges[r].Hi))
								{
									continue;
								}

								if (!snippet.IsLabel)
								{
									//Labels are allowed to extend over the range...
									//Split
									snippetEdges.Add(new Range(snippet.Right, snippetEdges[r].Hi));
								}
								snippetEdges[r].Hi = snippet.Left;
							}
						}
					}
				}

				// Gutter ends falling inside a snippet are pulled out to its edge. Example: lines
				// "Name John" and "Age 42" give gaps 100 to 300 and 80 to 300; "Name" spans 0 to
				// 100, so the second becomes 100 to 300, the duplicate is removed, and two bands
				// remain.
				foreach (Range edg in snippetEdges)
				{
					foreach (TextlineContainer textline in textlines)
					{
						foreach (Cluster snippet in textline.Snippets)
						{
							//If overlpa
							if (edg.Lo > snippet.Left && edg.Lo < snippet.Right)
							{
								edg.Lo = snippet.Right;
							}

							if (edg.Hi > snippet.Left && edg.Hi < snippet.Right)
							{
								edg.Hi = snippet.Left;
							}
						}
					}
				}

				//Remove negative edges
				snippetEdges = snippetEdges.Where(g => g.Lo < g.Hi).ToList();

				//Remove identical edges
				for (int i = snippetEdges.Count - 1; i >= 0; i--)
				{
					for (int j = 0; j < i; j++)
					{
						if (snippetEdges[i].Equals(snippetEdges[j]))
						{
							snippetEdges.RemoveAt(i);
							break;
						}
					}
				}

				// For a single line, gaps narrower than the line height are not gutters.
				if (textlines.Count == 1)
				{
					//Handle exception for one textline
					int minWidth = textlines[0].Bottom - textlines[0].Top;
					for (int i = snippetEdges.Count - 1; i >= 0; i--)
					{
						if (snippetEdges[i].Hi - snippetEdges[i].Lo < minWidth)
						{
							snippetEdges.RemoveAt(i);
						}
					}
				}

				if (snippetEdges.Count == 0)
				{
					final.Add(textlines);
				}
				else
				{
					// Bands run from each gutter's Hi to the next gutter's Lo, open at both outer
					// ends.
					int leftEdge = int.MinValue;
					foreach (Range edg in snippetEdges.OrderBy(g => g.Lo))
					{
						List<TextlineContainer> a = CreateVerticalParagraph(textlines, (leftEdge), (edg.Lo));
						if (a.Count > 0)
						{
							final.Add(a);
						}

						leftEdge = edg.Hi;
					}

					List<TextlineContainer> b = CreateVerticalParagraph(textlines, (leftEdge), (int.MaxValue));
					if (b.Count > 0)
					{
						final.Add(b);
					}
				}
			}

			return final;
		}

		/// <summary>
		/// Keeps, per line, the snippets lying wholly between the edges; a snippet outside the band
		/// closes the current piece, so one line can yield several containers.
		/// </summary>
		private static List<TextlineContainer> CreateVerticalParagraph(List<TextlineContainer> textlines, int leftEdge, int rightEdge)
		{
			var tmp = new List<TextlineContainer>();
			foreach (var textline in textlines)
			{
				TextlineContainer c = new TextlineContainer();

				foreach (var snippet in textline.Snippets)
				{
					if (snippet.Left >= leftEdge && snippet.Right <= rightEdge)
					{
						c.Snippets.Add(snippet);
					}
					else
					{
						if (c.Snippets.Count > 0)
						{
							tmp.Add(c);
							c = new TextlineContainer();
						}
					}
				}

				if (c.Snippets.Count > 0)
				{
					tmp.Add(c);
				}
			}

			return tmp;
		}

		/// <summary>
		/// Orders groups by top and, for each non-rotated group, keeps appending the nearest later
		/// group that starts just below it near its left edge, recomputing its bounds after each
		/// merge. Merged groups are removed from the list, which is returned.
		/// </summary>
		private static List<List<TextlineContainer>> MergeTextlinesHorizontally(List<List<TextlineContainer>> inputParagraphs)
		{
			//Merge textlines horizontally
			Dictionary<List<TextlineContainer>, TextLinesInfo> paragraphInfos = inputParagraphs.ToDictionary(p => p, p => new TextLinesInfo(p));

			//Order
			inputParagraphs = inputParagraphs.OrderBy(i => paragraphInfos[i].Top).ToList();

			//Loop
			for (int index = 0; index < inputParagraphs.Count; index++)
			{
				List<TextlineContainer> paragraph = inputParagraphs[index];
				TextLinesInfo info = paragraphInfos[paragraph];

				if (paragraph.Count == 0 || info.IsRotated)
				{
					//Rotated not supported
					continue;
				}

				bool repeat;
				// The start window runs from a quarter of the last line's height above the group's
				// bottom to three heights below. Example: height 20, bottom 500: tops strictly
				// between 495 and 560.
				do
				{
					//Find next
					int heightLine = paragraph.Last().Bottom - paragraph.Last().Top;

					//Can't just be on the next line...may wander some.

					Range acceptedRange = new Range(info.Bottom - (heightLine / 4), info.Bottom + (heightLine * 3));

					var tmpList = new List<List<TextlineContainer>>();
					for (int j = index + 1; j < inputParagraphs.Count; j++)
					{
						TextLinesInfo tmpInfo = paragraphInfos[inputParagraphs[j]];

						if (inputParagraphs[j].Count == 0 || tmpInfo.IsRotated)
						{
							//Rotated not supported
							continue;
						}

						if (tmpInfo.Top > acceptedRange.Lo && tmpInfo.Top < acceptedRange.Hi)
						{
							//Not too many lines above
							//only textlines starting quite close (left wise)
							int offset = Math.Max(tmpInfo.Width, info.Width) / 3;
							// Left edges must differ by less than a third of the wider group's
							// width.
							if (Math.Abs(info.Left - tmpInfo.Left) < offset)
							{
								//to the left
								tmpList.Add(inputParagraphs[j]);
							}
						}
					}

					////Find closest and itterate
					//Calculate distance if every one exist
					{
						List<TextlineContainer> closest = null;
						double bestDist = double.MaxValue;
						foreach (var ot in tmpList)
						{
							TextLinesInfo tmpInfo = paragraphInfos[ot];

							int h = tmpInfo.Left - info.Left;
							int v = tmpInfo.Top - info.Bottom;

							// Distance from the group's bottom-left corner to the candidate's
							// top-left corner.
							double d = Math.Sqrt(h * h + v * v);
							if (bestDist > d)
							{
								bestDist = d;
								closest = ot;
							}
						}

						if (closest != null)
						{
							paragraph.AddRange(closest);
							info = new TextLinesInfo(paragraph);
							// closest lies after index, so removing it leaves the current position
							// valid.
							inputParagraphs.Remove(closest);
							repeat = true;
						}
						else
						{
							repeat = false;
						}
					}
				} while (repeat);
			}

			return inputParagraphs;
		}

		/// <summary>
		/// Cuts each group into runs of lines at paragraph gaps found by
		/// FindNextVerticalParagraphGap; runs of more than two lines are shortened at a jump in
		/// font size. Each run holds at least one line, so the loop always advances.
		/// </summary>
		private static List<List<TextlineContainer>> SplitTextlinesHorizontally(List<List<TextlineContainer>> inputParagraphs, PageStatistics pageStatistics)
		{
			List<List<TextlineContainer>> result = new List<List<TextlineContainer>>();

			foreach (var inputParagraph in inputParagraphs)
			{
				int textlineIndex = 0;
				while (textlineIndex < inputParagraph.Count)
				{
					// Loop until next empty line
					int paragraphLineCount = FindNextVerticalParagraphGap(inputParagraph, textlineIndex, pageStatistics);

					if (paragraphLineCount > 2)
					{
						// Check for font increase in the middle of the found paragraph
						paragraphLineCount = FindLargeFontWithinParagraph(inputParagraph, textlineIndex, paragraphLineCount, pageStatistics);
					}

					var localResult = new List<TextlineContainer>(paragraphLineCount);

					for (int j = textlineIndex; j < textlineIndex + paragraphLineCount; j++)
					{
						localResult.Add(inputParagraph[j]);
					}

					result.Add(localResult);
					textlineIndex += paragraphLineCount;
				}
			}

			return result;
		}

		/// <summary>
		/// Splits a group between two consecutive lines when a horizontal rule, one that meets a
		/// vertical line, runs across the space between them. Groups of one line and pages without
		/// such rules pass unchanged.
		/// </summary>
		private static List<List<TextlineContainer>> SplitTextlinesByHorizontalLines(List<List<TextlineContainer>> inputParagraphs, LinesAndBoxes linesBoxes)
		{
			//Iterate through paragraphs and split them where a horizontal line intersects
			//everything not in box

			if (linesBoxes == null || linesBoxes.HorizontalLines == null || linesBoxes.HorizontalLines.Count == 0)
			{
				return inputParagraphs;
			}

			List<List<TextlineContainer>> final = new List<List<TextlineContainer>>();

			foreach (var paragraph in inputParagraphs)
			{
				//In detail
				if (paragraph.Count < 2)
				{
					//not split
					final.Add(paragraph);
					continue;
				}

				int left = paragraph[0].Left;
				int right = paragraph[0].Right;
				int top = paragraph[0].Top;
				int bottom = paragraph[0].Bottom;

				List<TextlineContainer> newTextlienInfo = new List<TextlineContainer>(paragraph.Count);
				newTextlienInfo.Add(paragraph[0]);

				for (int li = 1; li < paragraph.Count; li++)
				{
					int newLeft = paragraph[li].Left;
					int newRight = paragraph[li].Right;
					int newTop = paragraph[li].Top;
					int newBottom = paragraph[li].Bottom;

					int yProbeTop = (bottom) - ((bottom - top) / 4);
					int xLeft = Math.Max(left, newLeft);
					int xRight = Math.Min(right, newRight);
					int yProbeBottom = newTop + ((newBottom - newTop) / 4);

					left = newLeft;
					right = newRight;
					top = newTop;
					bottom = newBottom;

					//Now first test if it splits or not
					var splits = false;
					
					foreach (var hrline in linesBoxes.HorizontalLines)
					{
						if (BoxAndHorLineIntersect(xLeft, yProbeTop, xRight, yProbeBottom, hrline))
						{
							splits = true;
							break;
						}
					}

					if (splits)
					{
						//Add and continue
						final.Add(newTextlienInfo);
						newTextlienInfo = new List<TextlineContainer>();
					}

					//Add and continue
					newTextlienInfo.Add(paragraph[li]);
				}

				{
					//Split at textlines
					final.Add(newTextlienInfo);
				}
			}

			return final;
		}

		/// <summary>
		/// Classifies each group and builds one Paragraph from it; empty groups are skipped.
		/// </summary>
		private static List<Paragraph> CreateParagraphsFromTextlineSnippets(List<List<TextlineContainer>> textlineSnippetGroups, PageStatistics pageStatistics)
		{
			//Each paragraf is a collection of textlines,which may result in one Paragraph

			var result = new List<Paragraph>();

			List<TextLinesInfo> allParagraphsTextLinesInfo = textlineSnippetGroups.Select(p => new TextLinesInfo(p)).ToList();
			for (int i = 0; i < textlineSnippetGroups.Count; i++)
			{
				//loop paragraphs
				List<TextlineContainer> textLines = textlineSnippetGroups[i];//identical to paragraph..

				int paragraphLineCount = textLines.Count;

				if (paragraphLineCount == 0)
				{
					//empty
					continue;
				}

				ParagraphType paragraphType2;
				// Table tests come first; the feature-based type is used only when neither finds a
				// column.
				if (DetectParagraphType_IsTableColumn(i, allParagraphsTextLinesInfo, pageStatistics))
				{
					paragraphType2 = ParagraphType.Table;
				}
				else if (DetectParagraphType_IsNumericalTableColumn(textLines, allParagraphsTextLinesInfo))
				{
					paragraphType2 = ParagraphType.Table;
				}
				else
				{
					paragraphType2 = DetectParagraphType(textLines, 0, paragraphLineCount, pageStatistics);
					// When no type is found and the first line is a single snippet, the type is
					// taken from the other lines but applied to the whole group.
					if (paragraphType2 == ParagraphType.Undefined && paragraphLineCount > 1 && textLines[0].Snippets.Count == 1)
					{
						//Retry without the first line
						paragraphType2 = DetectParagraphType(textLines, 1, paragraphLineCount - 1, pageStatistics);
					}
				}

				Paragraph para;
				// Running text and undefined groups become sentences that flow across lines; the
				// other types get one sentence per snippet.
				switch (paragraphType2)
				{
					case ParagraphType.Undefined:
					case ParagraphType.RunningText:
						para = CreateParagraphWithLinebreaks(textLines, 0, paragraphLineCount, paragraphType2);
						para.ResetWordOffsets();
						result.Add(para);
						break;
					case ParagraphType.List:
					case ParagraphType.Table:
					case ParagraphType.Header:
					case ParagraphType.Footer:
					case ParagraphType.Title:
						para = CreateParagraphWithoutLinebreaks(textLines, 0, paragraphLineCount, paragraphType2);
						para.ResetWordOffsets();
						result.Add(para);
						break;
					default:
						break;
				}
			}

			return result;
		}

		/// <summary>
		/// Puts every word into flowing sentences and renumbers TextLineIndex from 0 within the
		/// paragraph. A caption snippet on the first line closes a sentence of its own with all
		/// words gathered so far, typed as header, or as running text with label when a label came
		/// before it.
		/// </summary>
		private static Paragraph CreateParagraphWithLinebreaks(List<TextlineContainer> textlineSnippets, int textlineIndex, int paragraphLineCount, ParagraphType paragraphType)
		{
			detectParagraphCaption(textlineSnippets, textlineIndex, paragraphLineCount);

			List<Sentence> sentences = new List<Sentence>();
			int sentenceOffset = 0;

			int wordTextLineIndex = 0;
			List<Word> words = new List<Word>();

			bool isLabel = false;

			for (int i = textlineIndex; i < textlineIndex + paragraphLineCount; i++)
			{
				TextlineContainer line = textlineSnippets[i];

				for (int j = 0; j < line.Snippets.Count; j++)
				{
					Cluster tlc = line.Snippets[j];

					//Need labels in Clusters since there are only one record with in paragraph that saves
					//if a entire paragraph is noisy...
					if (tlc.IsLabel)
					{
						isLabel = true;
						// The label's last word records how many words the label has.
						tlc.Words.Last().LabelWordCount = tlc.Words.Count;
					}

					foreach (var word in tlc.Words)
					{
						word.TextLineIndex = wordTextLineIndex;
					}

					words.AddRange(tlc.Words);
					if (wordTextLineIndex == 0 && tlc.IsCaption)
					{
						//Treat as a sentence of own
						Sentence s = CreateSentence(words, ref sentenceOffset);

						if (isLabel)
						{
							s.SentenceType = SentenceType.RunningTextWithLabel;
							s.UpdateLabelSize();
							isLabel = false;
						}
						else
						{
							s.SentenceType = SentenceType.Header;
						}

						sentences.Add(s);
						words.Clear();
					}
				}

				wordTextLineIndex++;
			}

			if (words.Count > 0)
			{
				Sentence s = CreateSentence(words, ref sentenceOffset);
				if (isLabel)
				{
					s.SentenceType = SentenceType.RunningTextWithLabel;
					s.UpdateLabelSize();
					isLabel = false;
				}
				else
				{
					s.SentenceType = SentenceType.RunningText;
				}

				sentences.Add(s);
			}

			return new Paragraph(sentences, paragraphType);
		}

		/// <summary>
		/// Creates a sentence at the current offset and advances the offset by the text length of
		/// its words, so the next sentence starts right after it.
		/// </summary>
		private static Sentence CreateSentence(List<Word> allWords, ref int sentenceOffset)
		{
			Sentence s = new Sentence(allWords, sentenceOffset);

			for (int i = 0; i < s.Words.Count; i++)
			{
				Word w = s.Words[i];
				sentenceOffset += w.TotalTextLength;
			}

			return s;
		}

		/// <summary>
		/// Marks as caption the widest snippet of the first line, when that line has no label and
		/// the snippet is no wider than the lower lines and ends left of their right edge. It must
		/// also have a larger font than the second line, or be under 60% of their width and start
		/// near the second line's left, or be centered with margins on both sides.
		/// </summary>
		private static void detectParagraphCaption(List<TextlineContainer> textlineSnippets, int textlineIndex, int paragraphLineCount)
		{
			//Find if Snippets are treated as Captions
			if (paragraphLineCount < 2)
			{
				return;
			}

			var t0 = textlineSnippets[textlineIndex];
			var t1 = textlineSnippets[textlineIndex + 1];

			if (t0.Snippets.Count > 0)
			{
				if (!t0.Snippets.Any(x => x.IsLabel))
				{
					//No labels
					Cluster s = t0.Snippets.OrderBy(s2 => s2.Width).Last();
					//Compare with combined paragraph

					int minLeft = int.MaxValue;
					int maxRight = int.MinValue;
					for (int i = textlineIndex + 1; i < textlineIndex + paragraphLineCount; i++)
					{
						TextlineContainer textline = textlineSnippets[i];
						minLeft = Math.Min(minLeft, textline.Left);
						maxRight = Math.Max(maxRight, textline.Right);
					}

					int snippetWidth = s.Right - s.Left;
					int paragraphWidth = maxRight - minLeft;

					if (snippetWidth <= paragraphWidth && s.Right < maxRight)
					{
						//Snippet is narrower and no word to the right
						double snippettFontSize = GetMedianSnippetFontSize(s);
						double textlineFontSize = GetMedianTextlineFontSize(t1);
						// Fonts are compared by median ascent. Example: 20 against 18 × 1.11 =
						// 19.98 makes a caption.
						if (snippettFontSize > textlineFontSize * 1.11)
						{
							s.IsCaption = true;
							return;
						}

						if (((double)snippetWidth / (double)paragraphWidth) < 0.6)
						{
							//Not wide compared to textline
							double thr = Math.Min(s.Bottom - s.Top, t1.Bottom - t1.Top) * 0.8;
							// Left edges must lie within 0.8 of the smaller of the snippet and
							// second-line heights.
							if (Math.Abs(s.Left - t1.Left) < thr)
							{
								s.IsCaption = true;
							}
						}

						if ((((double)s.Left - minLeft) / (double)paragraphWidth) > 0.1
							&& (((double)maxRight - s.Right) / (double)paragraphWidth) > 0.1)
						{
							//Has both left and right margin
							double thresh = paragraphWidth * 0.1;
							int ddd = paragraphWidth / 2;
							// Example: lines spanning 100 to 1100 and a snippet from 400 to 700
							// have margins of 30% and 40% and centers 600 and 550; 50 is under
							// 100, so the snippet is centered.
							int centerOffset = Math.Abs((minLeft + ddd) - (s.Left + (s.Width / 2)));
							if (centerOffset < thresh)
							{
								//Probably centered at the page
								s.IsCaption = true;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// One sentence per snippet, with offsets running through the whole paragraph and
		/// TextLineIndex set per line.
		/// </summary>
		private static Paragraph CreateParagraphWithoutLinebreaks(List<TextlineContainer> textlineSnippets, int textlineIndex, int paragraphLineCount, ParagraphType paragraphType)
		{
			//tabeller, ingen wordwrap. Skapa sentences av varje rad, och snippeten som radbrytning
			//och ett stycke för hela tabellen
			List<Sentence> sentences = new List<Sentence>();
			int sentenceOffset = 0;
			int wordTextLineIndex = 0;
			for (int lineIndex = textlineIndex; lineIndex < textlineIndex + paragraphLineCount; lineIndex++)
			{
				TextlineContainer line = textlineSnippets[lineIndex];
				Sentence previousSentence = null;
				foreach (var snippet in line.Snippets)
				{
					Sentence s = new Sentence(snippet.Words, sentenceOffset);
					sentences.Add(s);
					if (snippet.IsCaption)
					{
						//Maybe too generell
						s.SentenceType = SentenceType.Header;
					}
					else if (snippet.IsLabel)
					{
						s.SentenceType = SentenceType.Label;
					}

					// A snippet opened by a leading colon turns the sentence before it on the line
					// into a label unless that one is a header.
					if (snippet.PreviousIsLabel && previousSentence != null && previousSentence.SentenceType != SentenceType.Header)
					{
						//Caption is not label, since can be elements in it.
						previousSentence.SentenceType = SentenceType.Label;
					}

					for (int i = 0; i < s.Words.Count; i++)
					{
						Word w = s.Words[i];
						sentenceOffset += w.TotalTextLength;
						w.TextLineIndex = wordTextLineIndex;
					}

					previousSentence = s;
				}

				wordTextLineIndex++;
			}

			return new Paragraph(sentences, paragraphType);
		}

		/// <summary>
		/// A group of two or more lines is a numeric column when at least two lines, and at least
		/// half of them, hold digits and no letters, looking inside phrases too, and another group
		/// of two or more lines beside it overlaps more than half its height. Example: 2 numeric
		/// lines of 4 give 50%, enough.
		/// </summary>
		private static bool DetectParagraphType_IsNumericalTableColumn(List<TextlineContainer> paragraph, List<TextLinesInfo> allParagraphsInfo)
		{
			//Check if each textline contain a numeric value and if so look for other textlines with exactly same height coordinates
			//to the left or right of this paragraph.
			if (paragraph.Count < 2)
			{
				//One line column is treated as regular text lines
				return false;
			}

			int numberOfNumericRows = 0;
			foreach (var textline in paragraph)
			{
				bool hasDigits = false;
				bool hasLetters = false;
				foreach (var cl in textline.Snippets)
				{
					foreach (var word in cl.Words)
					{
						if (word.TextType == TextType.Digits || word.TextType == TextType.Numbers)
						{
							hasDigits = true;
						}
						else if (word.TextType == TextType.Letters)
						{
							hasLetters = true;
						}
						else if (word.TextType == TextType.Phrase)
						{
							foreach (var sub in (word as Gavia.Phrase).Words)
							{
								if (sub.TextType == TextType.Digits || sub.TextType == TextType.Numbers)
								{
									hasDigits = true;
								}
								else if (sub.TextType == TextType.Letters)
								{
									hasLetters = true;
								}
							}
						}
					}
				}

				if (hasDigits && !hasLetters)
				{
					numberOfNumericRows++;
				}
			}

			if (numberOfNumericRows < 2)
			{
				return false;
			}

			//At least half of the rows must be numeric
			int ratio = (numberOfNumericRows * 100) / paragraph.Count;
			if (ratio < 50)
			{
				return false;
			}

			var ti = new TextLinesInfo(paragraph);
			int idx = ti.Top;
			int idy = ti.Bottom;

			foreach (var n in allParagraphsInfo)
			{
				if (n.TextLinesCount < 2)
				{
					continue;
				}

				if (!(ti.OverlapsVertically(n)
					&& !ti.OverlapsHorizontally(n)
					&& ((Math.Min(idy, n.Bottom) - Math.Max(idx, n.Top)) / (double)(idy - idx)) > 0.50))
				{
					continue;
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// Table column, as in a narrow paragraph aligned vertically with at least two other paragraphs.
		/// </summary>
		/// <param name="paragraphIndex">Index of the paragraph to test.</param>
		/// <param name="allParagraphsInfo"></param>
		/// <param name="pageStats"></param>
		/// <returns></returns>
		private static bool DetectParagraphType_IsTableColumn(int paragraphIndex, List<TextLinesInfo> allParagraphsInfo, PageStatistics pageStats)
		{
			//Check if paragraph is aligned vertically with at least one other paragraph with 100% overlap
			//with at least one other paragraph's height
			TextLinesInfo info = allParagraphsInfo[paragraphIndex];
			if (info.TextLinesCount < 2)
			{
				//One line column is treated as regular text lines
				return false;
			}

			// Wider than a quarter of the page width is not a column.
			if (info.Width > (pageStats.PageWidth / 4))
			{
				//To wide
				return false;
			}

			if (info.IsRotated)
			{
				//rotated
				return false;
			}

			int numCol = 0;
			// Tolerance for matching tops and bottoms: page height / 90, at least 1. Example: 2700
			// gives 30.
			int threshold_line = pageStats.PageHeight / 90; //options

			if (threshold_line <= 0)
			{
				threshold_line = 1;
			}

			int top = info.Top;
			int bottom = info.Bottom;
			foreach (TextLinesInfo item in allParagraphsInfo)
			{
				if (info == item)
				{
					continue;
				}

				if (item.TextLinesCount < 2)
				{
					continue;
				}

				//is overlap
				if (!(info.OverlapsVertically(item)
					&& !info.OverlapsHorizontally(item)
					&& Math.Abs(item.Top - top) <= threshold_line
					&& Math.Abs(item.Bottom - bottom) <= threshold_line))
				{
					continue;
				}

				numCol++;
			}

			// Needs at least two other groups of two or more lines beside it with matching top and
			// bottom.
			if (numCol >= 2)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Type from layout features alone; the table tests are made by the caller.
		/// </summary>
		private static ParagraphType DetectParagraphType(List<TextlineContainer> textlineSnippets, int textlineIndex, int paragraphLineCount, PageStatistics pageStatistics)
		{
			ParagraphFeatures paragraphFeatures = ExtractParagraphFeatures(textlineSnippets, textlineIndex, paragraphLineCount, pageStatistics);
			return EvaluateParagraphFeatures(paragraphFeatures);
		}

		/// <summary>
		/// Measures snippet gaps and line widths as fractions of the page width, left alignment of
		/// the lines, and where the group sits vertically on the page.
		/// </summary>
		private static ParagraphFeatures ExtractParagraphFeatures(List<TextlineContainer> textlineSnippets, int startLineIndex, int paragraphLineCount, PageStatistics pageStatistics)
		{
			var paragraphFeatures = new ParagraphFeatures();

			int relativeLineWidth = pageStatistics.PageWidth;
			int prevLeftEdge = 0;
			int secondLeftEdge = 0;
			int area_top = 0;
			int area_bottom = 0;
			bool alignedSame = false;
			bool secondSame = false;
			const int ALIGNMENT_THRESHOLD = 24;

			for (int textlineIndex = startLineIndex; textlineIndex < startLineIndex + paragraphLineCount; textlineIndex++)
			{
				TextlineContainer textline = textlineSnippets[textlineIndex];

				if (textlineIndex == startLineIndex)
				{
					alignedSame = true;
					//First row
					prevLeftEdge = textline.Left;
					area_top = textline.Top;
					area_bottom = textline.Bottom;
				}
				else
				{
					int leftEdge = textline.Left;
					// Every line is compared with the first line's left edge within 24 pixels;
					// lines after the second are also compared with the second line's left edge.
					if (Math.Abs(prevLeftEdge - leftEdge) > ALIGNMENT_THRESHOLD)
					{
						alignedSame = false;
					}

					if (textlineIndex == startLineIndex + 1)
					{
						secondSame = true;
						secondLeftEdge = leftEdge;
					}
					else if (Math.Abs(secondLeftEdge - leftEdge) > ALIGNMENT_THRESHOLD)
					{
						secondSame = false;
					}

					area_bottom = Math.Max(area_bottom, textline.Bottom);
				}

				{
					//Loop through words, calculate average distance
					double gapSize = 0d;
					if (textline.Snippets.Count > 0)
					{
						for (int i = 1; i < textline.Snippets.Count; i++)
						{
							Cluster tc = textline.Snippets[i - 1];
							// Only gaps over 2% of the page width add to the line's gap sum.
							// Example: width 2500 counts gaps over 50 pixels.
							double gap = (double)(textline.Snippets[i].Left - tc.Right) / (double)relativeLineWidth;
							if (gap > 0.02)
							{
								//Only positive(in line with previous)
								gapSize += gap;
							}
						}
					}

					// Line width spans from the first snippet's left to the last snippet's right,
					// as a fraction of page width.
					double textlineWidth = (double)(textline.Snippets.Last().Right - textline.Snippets.First().Left) / (double)relativeLineWidth;

					paragraphFeatures.AverageGapSize += gapSize;
					paragraphFeatures.MaxLineWidth = Math.Max(paragraphFeatures.MaxLineWidth, textlineWidth);
					paragraphFeatures.AverageLineWidth += textlineWidth;
					paragraphFeatures.LineCount++;
				}
			}

			// Both averages divide by the line count, so AverageGapSize is the per-line mean of
			// summed gaps.
			paragraphFeatures.AverageLineWidth = paragraphFeatures.AverageLineWidth / paragraphLineCount;
			paragraphFeatures.AverageGapSize = paragraphFeatures.AverageGapSize / paragraphLineCount;
			paragraphFeatures.IsLeftAlignedWithHeader = alignedSame;
			paragraphFeatures.IsLeftAlignedWithoutHeader = secondSame;

			{
				//Use pageheight for this
				//A4 11.69 inch at 200 dpi = 2338 pixels, letter=2200
				//Get max dim
				int maxDim = 2500;

				// Vertical zones are measured against the page height, at least 2500.
				maxDim = Math.Max(maxDim, pageStatistics.PageHeight);

				// Example: with maxDim 2500, a group is in the header area when its bottom is
				// above 500, or its top above 500 and bottom above 750; footer when its top is
				// beyond 2000, or its top beyond 1750 and bottom beyond 500.
				if (area_bottom < (int)(maxDim * 0.2) || (area_top < (int)(maxDim * 0.2) && area_bottom < (int)(maxDim * 0.3)))
				{
					paragraphFeatures.IsInHeaderArea = true;
				}

				if (area_top > (int)(maxDim * 0.8) || (area_bottom > (int)(maxDim * 0.2) && area_top > (int)(maxDim * 0.7)))
				{
					paragraphFeatures.IsInFooterArea = true;
				}
			}

			return paragraphFeatures;
		}

		/// <summary>
		/// Groups with wide gaps, a mean over 10% of page width per line, are header, footer or
		/// undefined by position. Otherwise a line over 80% or a mean over 50% of the page width
		/// means running text; left-aligned groups go through IsListParagraph; the rest are
		/// undefined.
		/// </summary>
		private static ParagraphType EvaluateParagraphFeatures(ParagraphFeatures paragraphFeatures)
		{
			if (paragraphFeatures.AverageGapSize > 0.1d)
			{
				//Determine if header or footer/caption
				if (paragraphFeatures.IsInHeaderArea)
				{
					//Kan kollas mot font size också.
					return ParagraphType.Header;
				}

				if (paragraphFeatures.IsInFooterArea)
				{
					return ParagraphType.Footer;
				}

				return ParagraphType.Undefined;
			}
			else if (paragraphFeatures.MaxLineWidth > 0.8 || paragraphFeatures.AverageLineWidth > 0.5)
			{
				return ParagraphType.RunningText;
			}
			else if ((paragraphFeatures.IsLeftAlignedWithHeader && paragraphFeatures.LineCount >= 2) || (paragraphFeatures.IsLeftAlignedWithoutHeader && paragraphFeatures.LineCount >= 3))
			{
				if (IsListParagraph())
				{
					return ParagraphType.List;
				}
				else
				{
					return ParagraphType.RunningText;
				}
			}

			return ParagraphType.Undefined;
		}

		private static bool IsListParagraph(List<TextlineContainer> textlineSnippets, int textlineIndex, int paragraphLineCount)
		{
			return false;
		}

		private static bool IsListParagraph()
		{
			return false;
		}

		private static void AnalyzeColumnStructure(List<TextlineContainer> textlineSnippets, int textlineIndex, int paragraphLineCount, List<ColumnInfo> columns, out int minColumnCount, out int maxColumnCount, out bool overlappingGaps, out int numberOfLabels)
		{
			const int ALIGNMENT_THRESHOLD = 20;

			TextlineContainer firstLine = textlineSnippets[textlineIndex];
			numberOfLabels = 0;
			for (int i = 0; i < firstLine.Snippets.Count; i++)
			{
				Cluster currentSnippet = firstLine.Snippets[i];
				ColumnInfo colInfo = new ColumnInfo(currentSnippet.Left, currentSnippet.Right);
				columns.Add(colInfo);

				if (currentSnippet.IsLabel)
				{
					numberOfLabels++;
				}
			}

			minColumnCount = firstLine.Snippets.Count;
			maxColumnCount = firstLine.Snippets.Count;
			overlappingGaps = false;
			for (int i = textlineIndex + 1; i < textlineIndex + paragraphLineCount; i++)
			{
				//Loop through lines except first
				TextlineContainer line = textlineSnippets[i];

				minColumnCount = Math.Min(minColumnCount, line.Snippets.Count);
				maxColumnCount = Math.Max(maxColumnCount, line.Snippets.Count);

				for (int snippetIndex = 0; snippetIndex < line.Snippets.Count; snippetIndex++)
				{
					//Loop throug snippets in this line
					Cluster currentSnippet = line.Snippets[snippetIndex];
					bool isOverlappingMultipleColumns;
					ColumnInfo matchingColumn = FindMatchingColumn(columns, currentSnippet, out isOverlappingMultipleColumns);

					if (matchingColumn == null)
					{
						if (isOverlappingMultipleColumns)
						{
							overlappingGaps = true;
						}
						else
						{
							//New column
							ColumnInfo newColumn = new ColumnInfo(currentSnippet.Left, currentSnippet.Right);
							ColumnInfo followingColumn = columns.FirstOrDefault(c => c.Left > newColumn.Left);

							if (followingColumn == null)
							{
								columns.Add(newColumn);
							}
							else
							{
								int index = columns.IndexOf(followingColumn);
								columns.Insert(index, newColumn);
							}
						}
					}
					else
					{
						matchingColumn.LineCount++;
						if (Math.Abs(matchingColumn.Left - currentSnippet.Left) > ALIGNMENT_THRESHOLD)
						{
							matchingColumn.IsLeftAligned = false;
						}

						if (Math.Abs(matchingColumn.Right - currentSnippet.Right) > ALIGNMENT_THRESHOLD)
						{
							matchingColumn.IsRightAligned = false;
						}
					}

					if (currentSnippet.IsLabel)
					{
						numberOfLabels++;
					}
				}
			}
		}

		private static ColumnInfo FindMatchingColumn(List<ColumnInfo> columns, Cluster currentSnippet, out bool isOverlappingMultipleColumns)
		{
			ColumnInfo matchedColumn = null;
			isOverlappingMultipleColumns = false;
			for (int i = 0; i < columns.Count; i++)
			{
				ColumnInfo c = columns[i];
				if (currentSnippet.Left < c.Right && currentSnippet.Right > c.Left)
				{
					if (matchedColumn == null)
					{
						matchedColumn = c;
					}
					else
					{
						isOverlappingMultipleColumns = true;
						return null;
					}
				}
			}

			return matchedColumn;
		}

		/// <summary>
		/// Returns how many lines from textlineIndex belong together by font size, at most
		/// paragraphLineCount. It tracks the smallest nonzero median ascent so far and stops at the
		/// first line above 1.4 times it. Example: 20, 18, 26: 26 &gt; 25.2, so 2 lines.
		/// </summary>
		private static int FindLargeFontWithinParagraph(List<TextlineContainer> textlineSnippets, int textlineIndex, int paragraphLineCount, PageStatistics pageStatistics)
		{
			//Calculate textline average mean value (find Max while looping)
			int lastFontSize = GetMedianTextlineFontSize(textlineSnippets[textlineIndex]);
			int currentParagraphLineCount = 1;

			for (int i = textlineIndex + 1; currentParagraphLineCount < paragraphLineCount && i < textlineSnippets.Count; ++i, ++currentParagraphLineCount)
			{
				//Loop until empty

				int currentFontSize = GetMedianTextlineFontSize(textlineSnippets[i]);

				// A first line without ascent data is replaced by the next line's size.
				if (lastFontSize == 0)
				{
					lastFontSize = currentFontSize;
				}

				if (currentFontSize > 0)
				{
					if (currentFontSize < lastFontSize)
					{
						lastFontSize = currentFontSize;
					}
					else if (currentFontSize > (lastFontSize * 1.4))
					{
						//Dissimilar font sizes
						break;
					}
				}
			}

			return currentParagraphLineCount;
		}

		/// <summary>
		/// Upper median of positive word ascents over the whole line, 0 when there are none; with 4
		/// sizes it is the third smallest. GetMedianSnippetFontSize does the same for one snippet.
		/// </summary>
		private static int GetMedianTextlineFontSize(TextlineContainer textLine)
		{
			// UpdateCoordinate is not reset, so we can not use that

			var sizes = new List<int>();
			foreach (var tc in textLine.Snippets)
			{
				foreach (var word in tc.Words)
				{
					if (word.HeightAscent > 0)
					{
						sizes.Add(word.HeightAscent);
					}
				}
			}

			if (sizes.Count > 0)
			{
				sizes = sizes.OrderBy(x => x).ToList();
				return sizes[sizes.Count / 2];
			}
			else
			{
				return 0;
			}
		}

		private static int GetMedianSnippetFontSize(Cluster snippet)
		{
			// UpdateCoordinate is not reset, so we can not use that

			var sizes = new List<int>();
			foreach (var word in snippet.Words)
			{
				if (word.HeightAscent > 0)
				{
					sizes.Add(word.HeightAscent);
				}
			}

			if (sizes.Count > 0)
			{
				sizes = sizes.OrderBy(x => x).ToList();
				return sizes[sizes.Count / 2];
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Counts lines from textlineIndex in the same paragraph, at least 1. The run ends at a gap
		/// over twice the average line height, or when the spacing a line keeps to the snippets
		/// below it differs from the previous line's by more than 0.568 ascent heights.
		/// </summary>
		private static int FindNextVerticalParagraphGap(List<TextlineContainer> textlineSnippets, int textlineIndex, PageStatistics pageStatistics)
		{
			int paragraphLineCount = 1;
			for (int i = textlineIndex + 1; i < textlineSnippets.Count; i++)
			{
				// Loop until empty line
				TextlineContainer prevLine = textlineSnippets[i - 1];
				TextlineContainer currentLine = textlineSnippets[i];

				ParagraphAnalyzer.PageStatistics ps = pageStatistics;
				int threshold = (int)(ps.AverageLineHeight * 2d);
				if (currentLine.Top - prevLine.Bottom > threshold)
				{
					break;
				}

				double relativeDistaceTop = prevLine.GetRelativeTextlineDistanceBottom();
				double absDistanceCheckBot = Math.Abs(currentLine.GetRelativeTextlineDistanceBottom()) - Math.Abs(relativeDistaceTop);
				relativeDistaceTop = prevLine.GetRelativeTextlineDistanceTop();
				double absDistanceCheckTop = Math.Abs(currentLine.GetRelativeTextlineDistanceTop()) - Math.Abs(relativeDistaceTop);
				// Of the baseline and top comparisons, the one with the smaller change is kept.
				if (Math.Abs(absDistanceCheckTop) < Math.Abs(absDistanceCheckBot))
				{
					absDistanceCheckBot = absDistanceCheckTop;
				}

				if (Math.Abs(absDistanceCheckBot) > 0.568)
				{
					//Same number used in Taldetro as gapGraudal
					if (absDistanceCheckBot < 0)
					{
						// Negative means the current line's spacing shrinks, so it starts the next
						// paragraph; positive means the spacing below it widens, so it is the last
						// line of this one. Example: 1.2 then 2.0 in both comparisons gives 0.8,
						// counted and the run ends.
						break;
					}

					paragraphLineCount++;
					break;
				}

				paragraphLineCount++;
			}

			return paragraphLineCount;
		}

		private static double GetAverageRelativeLineDistance(List<TextlineContainer> textlineSnippets, int textlineIndex, int maxLineCount)
		{
			double sum = 0d;
			double nrDist = 0d;
			maxLineCount = Math.Min(maxLineCount, textlineSnippets.Count - textlineIndex);
			for (int i = 0; i < maxLineCount; i++)
			{
				foreach (Cluster tl in textlineSnippets[textlineIndex + i].Snippets)
				{
					Cluster closestDown = tl.SnippetsBelow.FirstOrDefault();
					if (closestDown != null)
					{
						// Add if downwards snippet is found
						nrDist++;
						sum += (double)(closestDown.Top - tl.Bottom) / (double)tl.Height;
					}
				}
			}

			if (nrDist > 0d)
			{
				return sum / nrDist;
			}

			return 0d;
		}

		/// <summary>
		/// Finds graphical lines and boxes in the image with fixed settings. Horizontal lines whose
		/// middle meets a vertical line go to HorizontalLines, all others to HorizontalUnderLines.
		/// Vertical lines that cut through words more often than through gaps are then removed.
		/// </summary>
		private static LinesAndBoxes extractGraphicalLines(Image bitonalImage, List<TextlineContainer> textlineSnippets)
		{
			LinesAndBoxes res = new LinesAndBoxes();
			LineFinder lineFinder = new LineFinder();
			lineFinder.MinHorizontalLineLength = 15;
			lineFinder.MinVerticalLineLength = 9;
			lineFinder.MinHorizontalRunLength = 6;
			lineFinder.MinVerticalRunLength = 6;
			lineFinder.DetectHorizontalLines = true;
			lineFinder.DetectVerticalLines = true;

			LineDetectionResult lineResult = lineFinder.DetectLines(bitonalImage);

			BoxFinder boxFinder;

			boxFinder = new BoxFinder();
			boxFinder.MinBoxHeight = 3;
			boxFinder.MinBoxWidth = 3;
			boxFinder.MaxBoxHeight = 320;
			boxFinder.MaxBoxWidth = 320;
			boxFinder.MaxBoxArea = 2200;

			boxFinder.OverlapMode = BoxOverlapMode.LeaveSmallest;
			res.Boxes = boxFinder.DetectBoxes(lineResult.HorizontalLines, lineResult.VerticalLines, bitonalImage.XResolution, bitonalImage.YResolution);

			res.VerticalLines = lineResult.VerticalLines;
			res.HorizontalLines = new List<Line>();
			res.HorizontalUnderLines = new List<Line>();

			foreach (var line in lineResult.HorizontalLines)
			{
				//Check if intersection with vertical Line
				int horY = (line.StartY + line.EndY) / 2;
				bool isUnder = true;

				for (int i = 0; i < lineResult.VerticalLines.Count; i++)
				{
					Line vertLine = lineResult.VerticalLines[i];

					int vertX = (vertLine.StartX + vertLine.EndX) / 2;
					if (vertX >= line.StartX && vertX <= line.EndX && horY >= vertLine.StartY && horY <= vertLine.EndY)
					{
						isUnder = false;
						break;
					}
				}

				if (isUnder)
				{
					res.HorizontalUnderLines.Add(line);
				}
				else
				{
					res.HorizontalLines.Add(line);
				}
			}

			for (int i = lineResult.VerticalLines.Count - 1; i >= 0; i--)
			{
				Line vline = lineResult.VerticalLines[i];
				// For each vertical line, columns counts text lines where it crosses a word longer
				// than one character, and rows counts lines where it passes a word gap or crosses
				// the line's box without meeting any snippet.
				int columns = 0;
				int rows = 0;
				foreach (var textlineCon in textlineSnippets)
				{
					bool tffr = false;
					foreach (var snippet in textlineCon.Snippets)
					{
						int x = SnippetAndLineIntersectionX(snippet, vline);
						if (x >= 0)
						{
							tffr = true;
							//Test if it is numeric evaluation
							for (int j = 0; j < snippet.Words.Count; j++)
							{
								Word currentWord = snippet.Words[j];

								if (currentWord.Text.Length > 1 && currentWord.Left < x && currentWord.Right > x)
								{
									//'+15.2' is an good indication that it is
									//inside the text.
									columns++;
									break;
								}

								if (j > 0)
								{
									//Inside words
									Word prevWord = snippet.Words[j - 1];
									if (currentWord.Left >= x && prevWord.Right <= x)
									{
										rows++;
										break;
									}
								}
							}
						}
					}

					if (!tffr && TextLineAndVerLineIntersect(textlineCon, vline))
					{
						rows++;
					}
				}

				// Example: 3 word crossings and 2 gap crossings give 6 > 2, so the line is
				// removed; walking backwards keeps RemoveAt from skipping a line.
				if (columns * 2 > rows)
				{
					lineResult.VerticalLines.RemoveAt(i);
				}
			}

			return res;
		}

		/// <summary>
		/// Lines and boxes found in the page image.
		/// </summary>
		private class LinesAndBoxes
		{
			public IList<Line> VerticalLines
			{
				get;
				set;
			}

			public IList<Line> HorizontalLines
			{
				get;
				set;
			}

			public IList<Line> HorizontalUnderLines
			{
				get;
				set;
			}

			public IList<BoundingRectangle> Boxes
			{
				get;
				set;
			}
		}

		/// <summary>
		/// Page-wide sizes from CalculatePageStatistics, in the words' coordinate units.
		/// </summary>
		private class PageStatistics
		{
			public int AverageLineHeight
			{
				get;
				set;
			}

			public int AverageFontHeight
			{
				get;
				set;
			}

			public int MaxFontHeight
			{
				get;
				set;
			}

			public int PageWidth
			{
				get;
				set;
			}

			public int PageHeight
			{
				get;
				set;
			}
		}

		/// <summary>
		/// Inputs of EvaluateParagraphFeatures; widths and gaps are fractions of the page width.
		/// </summary>
		private class ParagraphFeatures
		{
			public ParagraphFeatures()
			{
				this.AverageGapSize = 0;
				this.IsLeftAlignedWithHeader = false;
				this.IsLeftAlignedWithoutHeader = false;
				this.MaxLineWidth = 0;
				this.AverageLineWidth = 0;
				this.LineCount = 0;
				this.IsInHeaderArea = false;
				this.IsInFooterArea = false;
			}

			public int LineCount
			{
				get;
				set;
			}

			public double AverageGapSize
			{
				get;
				set;
			}

			public bool IsLeftAlignedWithHeader
			{
				get;
				set;
			}

			public bool IsLeftAlignedWithoutHeader
			{
				get;
				set;
			}

			public double MaxLineWidth
			{
				get;
				set;
			}

			public double AverageLineWidth
			{
				get;
				set;
			}

			public bool IsInHeaderArea
			{
				get;
				set;
			}

			public bool IsInFooterArea
			{
				get;
				set;
			}
		}

		/// <summary>
		/// One visual text line: its snippets left to right, with bounds computed from them.
		/// </summary>
		private class TextlineContainer
		{
			private List<Cluster> _textlineSnippets;

			public TextlineContainer()
			{
				_textlineSnippets = new List<Cluster>();
			}

			public TextlineContainer(List<Cluster> textlineSnippets)
			{
				_textlineSnippets = textlineSnippets;
			}

			public List<Cluster> Snippets
			{
				get
				{
					return _textlineSnippets;
				}
			}

			/// <summary>
			/// Bounds are computed on every read with Enumerable.Min and Max, which throw on an
			/// empty sequence, so read them only while Snippets holds at least one snippet.
			/// </summary>
			public int Left
			{
				get
				{
					return _textlineSnippets.Min(c => c.Left);
				}
			}

			public int Right
			{
				get
				{
					return _textlineSnippets.Max(c => c.Right);
				}
			}

			public int Top
			{
				get
				{
					return _textlineSnippets.Min(c => c.Top);
				}
			}

			public int Bottom
			{
				get
				{
					return _textlineSnippets.Max(c => c.Bottom);
				}
			}

			/// <summary>
			/// New snippet list holding the same Cluster objects.
			/// </summary>
			public TextlineContainer Clone()
			{
				return new TextlineContainer(new List<Cluster>(_textlineSnippets));
			}

			/// <summary>
			/// Debug text, with " --&gt; " between snippets.
			/// </summary>
			public override string ToString()
			{
				var sb = new StringBuilder();

				foreach (var snippet in _textlineSnippets)
				{
					if (sb.Length > 0)
					{
						sb.Append(" --> ");
					}

					foreach (var w in snippet.Words)
					{
						if (sb.Length > 0)
						{
							sb.Append(" ");
						}

						sb.Append(w.Text);
					}
				}

				return sb.ToString();
			}

			/// <summary>
			/// Divides min(other bottom - this top, this bottom - other top) by the larger height.
			/// Example: 100 to 130 against 110 to 140 gives min(40, 20) / 30 = 0.67; this equals
			/// overlap over larger height when neither span contains the other.
			/// </summary>
			internal double GetVerticalPercentageOverlap(TextlineContainer tlContainer)
			{
				int tW = this.Top;
				int tH = this.Bottom;
				int cW = tlContainer.Top;
				int cH = tlContainer.Bottom;
				int d1 = Math.Min(cH - tW, tH - cW);
				int d2 = Math.Max(cH - cW, tH - tW);
				return (double)d1 / (double)d2;
			}

			internal bool OverlapsVertically(TextlineContainer tlContainer)
			{
				if (this.Top < tlContainer.Bottom && tlContainer.Top < this.Bottom)
				{
					return true;
				}

				return false;
			}

			internal bool OverlapsHorizontally(TextlineContainer tlContainer)
			{
				foreach (var snippet1 in _textlineSnippets)
				{
					foreach (var snippet2 in tlContainer.Snippets)
					{
						if (snippet1.OverlapsHorizontally(snippet2))
						{
							return true;
						}
					}
				}

				return false;
			}

			/// <summary>
			/// Inserts each snippet before the first one lying to its right, keeping left-to-right
			/// order.
			/// </summary>
			internal void Merge(TextlineContainer tlContainer)
			{
				foreach (var snippet in tlContainer.Snippets)
				{
					bool insertSnippet = false;
					for (int i = 0; i < _textlineSnippets.Count; ++i)
					{
						Cluster currentSnippet = _textlineSnippets[i];
						if (snippet.Left < currentSnippet.Left)
						{
							// Insert before
							_textlineSnippets.Insert(i, snippet);
							insertSnippet = true;
							break;
						}
					}

					if (!insertSnippet)
					{
						//Add
						_textlineSnippets.Add(snippet);
					}
				}
			}

			/// <summary>
			/// For each snippet, the smallest baseline rise to a snippet below it divided by its
			/// average ascent height; the minimum over snippets is returned, and snippets with
			/// nothing below give very large values. Example: baseline 200, below 236, ascent 20
			/// gives 1.8.
			/// </summary>
			public double GetRelativeTextlineDistanceBottom()
			{
				double average = double.MaxValue;
				foreach (Cluster textlineContainer in this.Snippets)
				{
					BaselineCoordinates absCoord = textlineContainer.BaselineData;
					int closestDown = int.MaxValue;
					foreach (var tcl in textlineContainer.SnippetsBelow)
					{
						BaselineCoordinates otherAbsCoord = tcl.BaselineData;
						closestDown = Math.Min(closestDown, (otherAbsCoord.MaxBaseline - absCoord.MaxBaseline));
					}

					average = Math.Min(average, ((double)closestDown / (double)absCoord.AvgAscentHeight));
				}

				return average;
			}

			/// <summary>
			/// Same measure using top edges instead of baselines.
			/// </summary>
			public double GetRelativeTextlineDistanceTop()
			{
				double average = double.MaxValue;
				foreach (Cluster textlineContainer in this.Snippets)
				{
					BaselineCoordinates absCoord = textlineContainer.BaselineData;
					int closestDown = int.MaxValue;
					foreach (var tcl in textlineContainer.SnippetsBelow)
					{
						BaselineCoordinates otherAbsCoord = tcl.BaselineData;
						closestDown = Math.Min(closestDown, (otherAbsCoord.MinTop - absCoord.MinTop));
					}

					average = Math.Min(average, ((double)closestDown / (double)absCoord.AvgAscentHeight));
				}

				return average;
			}
		}

		private class ColumnInfo
		{
			public ColumnInfo(int left, int right)
			{
				this.Left = left;
				this.Right = right;
				this.LineCount = 1;
				this.IsLeftAligned = true;
				this.IsRightAligned = true;
			}

			public int Left
			{
				get;
				set;
			}

			public int Right
			{
				get;
				set;
			}

			public int LineCount
			{
				get;
				set;
			}

			public bool IsLeftAligned
			{
				get;
				set;
			}

			public bool IsRightAligned
			{
				get;
				set;
			}
		}

		/// <summary>
		/// Bounding box and line count of a group of text lines; the group counts as rotated when
		/// more of its lines are taller than wide than not.
		/// </summary>
		private class TextLinesInfo : BoundingRectangle
		{
			public TextLinesInfo(List<TextlineContainer> textLines)
			{
				int top = int.MaxValue;
				int left = int.MaxValue;
				int right = int.MinValue;
				int bottom = int.MinValue;

				int horf = 0;	// Horizontal snippets
				int vert = 0;	// Vertical snippets

				foreach (TextlineContainer textline in textLines)
				{
					//One paragraph
					TextLinesCount++;

					if (left > textline.Left)
					{
						left = textline.Left;
					}

					if (top > textline.Top)
					{
						top = textline.Top;
					}

					if (right < textline.Right)
					{
						right = textline.Right;
					}

					if (bottom < textline.Bottom)
					{
						bottom = textline.Bottom;
					}

					//Check if rotated
					if (textline.Bottom - textline.Top > textline.Right - textline.Left)
					{
						vert++;
					}
					else
					{
						horf++;
					}
				}

				//Set values
				this.Top = top;
				this.Left = left;
				this.Width = right - left;
				this.Height = bottom - top;

				if (vert > horf)
				{
					// If most of the lines are vertical -> assume the entire paragraph is rotated
					this.IsRotated = true;
				}
				else
				{
					this.IsRotated = false;
				}
			}

			public bool IsRotated
			{
				get;
				set;
			}

			public int TextLinesCount
			{
				get;
				private set;
			}
		}
	}
}

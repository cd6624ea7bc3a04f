/*
 * Tests the text rule classifier. In a project, the type whose rule scores best wins, and a
 * negative phrase vetoes a rule even when a parallel classifier matches. Location, phrase distance
 * and fuzziness decide whether a rule matches a page of a fixed two-page letter. Rule builds a
 * rule from strings: a leading minus marks a negative phrase, and each phrase gets MaxDist100
 * fuzziness unless changed afterwards.
 */
using System.Linq;
using Alnonex.Taldetro.Classification;
using Alnonex.Taldetro.Classification.Content;
using Xunit;

namespace Enterprise.Tests.Content
{
    public class TextRuleClassifierTests
    {
        internal static TextRule Rule(int score, params string[] phrases)
        {
            var rule = new TextRule { Score = score };
            // TrimStart removes every leading minus, so the stored text never starts with one.
            foreach (string phrase in phrases)
                rule.TextRulePhrases.Add(new TextRulePhrase { Text = phrase.TrimStart('-'), IsNegativePhrase = phrase.StartsWith("-"), Fuzziness = PhraseFuzziness.MaxDist100 });
            return rule;
        }

        [Fact]
        public void ProjectPicksTheBestScoringRuleNegativePhraseKeepsReminderOutOfInvoicesAndRulesSurviveReload()
        {
            var project = new Project();
            var classifier = new TextRuleClassifier();
            int[] ids = Letters.Project(project, classifier);
            // "-reminder" stops this rule on the reminder text, which also contains "invoice".
            classifier.AddTextRule(ids[0], Rule(1, "invoice", "-reminder"));
            TextRule reminder = Rule(1, "payment reminder");
            // The looser level lets the misspelt "Paymnt reminder" of the second text match.
            reminder.TextRulePhrases[0].Fuzziness = PhraseFuzziness.MaxDist85;
            classifier.AddTextRule(ids[1], reminder);
            // Score 5 outranks the invoice rule on the third text, which contains both "order" and
            // "invoice".
            classifier.AddTextRule(ids[2], Rule(5, "order"));
            string[] texts = { "Invoice 4711\nTotal 100 EUR", "Paymnt reminder\nOur invoice 4711 is overdue", "Order confirmation\nYour invoice follows" };

            // The same checks run on the original project and on a saved and reloaded copy.
            foreach (Project p in new[] { project, Letters.Reload(project) })
            {
                Assert.Equal(1, ((TextRuleClassifier)p.ClassificationModules[0].Classifiers[0]).GetTextRuleCount(ids[0]));
                for (int i = 0; i < texts.Length; i++)
                {
                    Document doc = Letters.Doc(texts[i]);
                    p.ClassifyDocument(doc);
                    Assert.Equal(Letters.Types[i], doc.ClassifiedDocumentType);
                }
            }
        }

        [Fact]
        public void NegativePhraseKeepsTheTypeOutOfTheResultMergedWithAnotherClassifier()
        {
            var project = new Project();
            int[] ids = Letters.Types.Select(t => project.AddDocumentType(t, null).DocTypeID).ToArray();
            // A parallel module merges the results of both classifiers.
            IClassificationModule module = project.AddClassificationModule("rules", ClassificationModuleType.ParallelClassificationModule);
            var withNegative = new TextRuleClassifier();
            withNegative.AddTextRule(ids[2], Rule(1, "order", "-cancelled"));
            var other = new TextRuleClassifier();
            other.AddTextRule(ids[2], Rule(1, "order"));
            module.AddClassifier(withNegative);
            module.AddClassifier(other);
            Document order = Letters.Doc("Your order 4711");
            Document cancelled = Letters.Doc("Your order 4711 is cancelled");

            project.ClassifyDocument(order);
            project.ClassifyDocument(cancelled);

            Assert.Equal("Order", order.ClassifiedDocumentType);
            // Only inequality is asserted: when the negative phrase is hit, the other classifier's
            // plain match must not yield Order.
            Assert.NotEqual(ids[2], cancelled.ClassifiedDocumentTypeId);
        }

        [Theory]
        [InlineData(TextRuleLocation.AnyLocation, PhraseDistance.SamePage, 0, true, "invoice number", "total amount")]
        [InlineData(TextRuleLocation.AnyLocation, PhraseDistance.SameTextLine, 0, false, "invoice number", "total amount")]
        [InlineData(TextRuleLocation.AnyLocation, PhraseDistance.SameTextLine, 0, true, "invoice number", "4711")]
        [InlineData(TextRuleLocation.AnyLocation, PhraseDistance.NextTextLine, 0, true, "invoice number", "total amount")]
        [InlineData(TextRuleLocation.AnyLocation, PhraseDistance.NextTextLine, 0, false, "dear customer", "total amount")]
        [InlineData(TextRuleLocation.AnyLocation, PhraseDistance.SameParagraph, 0, false, "acme corp", "total amount")]
        [InlineData(TextRuleLocation.AnyLocation, PhraseDistance.SameParagraph, 0, true, "invoice number", "total amount")]
        [InlineData(TextRuleLocation.InsideCaption, PhraseDistance.SamePage, 0, true, "dear customer")]
        [InlineData(TextRuleLocation.InsideCaption, PhraseDistance.SamePage, 0, false, "total amount")]
        [InlineData(TextRuleLocation.FirstPage, PhraseDistance.SamePage, 1, false, "payment within")]
        [InlineData(TextRuleLocation.LastPage, PhraseDistance.SamePage, 1, true, "payment within")]
        [InlineData(TextRuleLocation.LastPage, PhraseDistance.SamePage, 0, false, "invoice number")]
        [InlineData(TextRuleLocation.AnyLocation, PhraseDistance.SamePage, 0, false, "invoice number", "-dear customer")]
        [InlineData(TextRuleLocation.AnyLocation, PhraseDistance.SamePage, 1, true, "payment within", "-dear customer")]
        public void RuleMatchesOnlyAtItsLocationWithinItsDistanceAndWithoutItsNegativePhrases(TextRuleLocation location, PhraseDistance distance, int page, bool matches, params string[] phrases)
        {
            // Score 0 still gives a confidence above 0 when the rule matches, which the assertion
            // uses as its match test.
            TextRule rule = Rule(0, phrases);
            rule.Location = location;
            rule.Distance = distance;
            var classifier = new TextRuleClassifier();
            classifier.AddTextRule(1, rule);
            // Blank lines divide page 0, so "acme corp" and "total amount" fall in different
            // paragraphs, while "invoice number" and "total amount" share one; after the form
            // feed, page 1 holds the terms.
            Document doc = Letters.Doc("ACME Corp Invoice\nDear customer,\n\nInvoice number 4711\nTotal amount due: 100 EUR\n\nInvoice date 1.2.2024\fTerms and conditions\nPayment within 14 days");

            // GetIndexedResults is indexed by type ID, so [1] is the rule's type.
            Assert.Equal(matches, classifier.ClassifyPage(doc, page).GetIndexedResults()[1].Confidence > 0);
        }

        [Theory]
        [InlineData(PhraseFuzziness.MaxDist80, 0.857)]
        [InlineData(PhraseFuzziness.Default, 0.0)]
        public void FuzzyPhraseMatchesAtItsLevelWithItsSimilarityAsConfidence(PhraseFuzziness fuzziness, double confidence)
        {
            TextRule rule = Rule(0, "invoice number");
            rule.TextRulePhrases[0].Fuzziness = fuzziness;
            var classifier = new TextRuleClassifier();
            classifier.AddTextRule(1, rule);

            // "lnvoice numbr" against "invoice number" gives 0.857 to three places at MaxDist80,
            // and no match at the default level.
            Assert.Equal(confidence, classifier.ClassifyPage(Letters.Doc("lnvoice numbr 4711"), 0).GetIndexedResults()[1].Confidence, 3);
        }
    }
}

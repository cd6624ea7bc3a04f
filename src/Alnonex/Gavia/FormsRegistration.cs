/*
 * Aligns named layout zones across the pages of each training cluster using forms registration.
 * For each non-reference page with a zone not found on the cluster's first page, a throwaway
 * classification project is trained on that page's zones and run on the reference image. Each
 * located zone is then rated against the reference zones: missing ones are added to the reference
 * page, and overlaps with a differently named zone or near misses are recorded as conflicts. Zones
 * added to the reference page take part in the checks for later pages of the same cluster.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Alnonex.Taldetro.Classification;
using Alnonex.Taldetro.Classification.Layout;
using Alnonex.Taldetro.Classification.Content;


namespace Alnonex.Gavia
{
	internal static class FormsRegistration
	{
		/// <summary>
		/// Millimetres per inch; dividing pixels by a per-inch resolution and multiplying by this
		/// gives millimetres.
		/// </summary>
		private const double _mmPerInch = 25.4;

		#region Merging

		/// <summary>
		/// Each cluster needs at least one page, because Pages[0] is read as the reference, and
		/// later pages are compared with it in list order. refPage.Zones grows inside the loop, so
		/// the result can depend on the order of the pages.
		/// </summary>
		internal static void MergeTrainingZones(List<TrainingLayoutCluster> clusters, double layoutThreshold, ZoneConflictInfos conflictInfos)
		{
			foreach (TrainingLayoutCluster cluster in clusters)
			{
				TrainingLayoutPage refPage = cluster.Pages[0];
				for (int i = 1; i < cluster.Pages.Count; i++)
				{
					TrainingLayoutPage testPage = cluster.Pages[i];

					// Pages whose zones all have a same-named, overlapping zone on the reference
					// skip the train-and-classify step.
					if (anyZoneMissing(testPage, refPage))
					{
						// The project is trained on the test page, so its forms-registration
						// features are the test page's zones as located on the reference image
						// passed next.
						Taldetro.Classification.Project testPageProject = TrainProjectInMemory(testPage.Image, testPage.Zones, layoutThreshold);

						FormsRegistrationFeatureHighlighting testPageFormsRegistrationResult = ClassifyPageImage(testPageProject, refPage.Image);
						if (testPageFormsRegistrationResult != null)
						{
							for (int j = 0; j < testPageFormsRegistrationResult.FeatureCount; j++)
							{
								// A feature that is not a FormsRegistrationFeature becomes null
								// here and makes detectZoneMatchingStatus throw
								// ArgumentNullException.
								FormsRegistrationFeature formsRegistrationZone = testPageFormsRegistrationResult.GetFeature(j) as FormsRegistrationFeature;

								// SafeMatch has no case, so it leaves both the reference page and
								// conflictInfos unchanged.
								switch (detectZoneMatchingStatus(formsRegistrationZone, refPage))
								{
									case ZoneMatchStatus.Missing:
										TrainingLayoutZone testZone = testPage.Zones.FirstOrDefault(x => x.ZoneName == formsRegistrationZone.Description);
										// If the test page has no zone with this name, the feature
										// is skipped; break only leaves the switch, so the loop
										// goes on.
										if (testZone == null)
										{
											break;
										}
										// The new reference zone takes its position from the
										// corrected coordinates and its text measures and page
										// index from the test zone of the same name.
										TrainingLayoutZone zoneToAppendToRefPage = new TrainingLayoutZone();
										zoneToAppendToRefPage.ZoneName = formsRegistrationZone.Description;
										zoneToAppendToRefPage.Left = formsRegistrationZone.CorrectedLeft;
										zoneToAppendToRefPage.Top = formsRegistrationZone.CorrectedTop;
										zoneToAppendToRefPage.Width = formsRegistrationZone.CorrectedWidth;
										zoneToAppendToRefPage.Height = formsRegistrationZone.CorrectedHeight;
										zoneToAppendToRefPage.TextLength = testZone.TextLength;
										zoneToAppendToRefPage.MaxWidthInclWhiteSpace = testZone.MaxWidthInclWhiteSpace;
										zoneToAppendToRefPage.PageIndex = testZone.PageIndex;
										refPage.Zones.Add(zoneToAppendToRefPage);
										break;
									case ZoneMatchStatus.WrongName:
										// Conflicts carry the feature's original coordinates and
										// score and are keyed by the test page's document index.
										conflictInfos.Add(testPage.DocumentIndex, new ZoneConflictDetail()
										{
											Left = formsRegistrationZone.OriginalLeft,
											Top = formsRegistrationZone.OriginalTop,
											Width = formsRegistrationZone.OriginalWidth,
											Height = formsRegistrationZone.OriginalHeight,
											Confidence = formsRegistrationZone.Score,
											Description = String.Format("Zone {0} overlaps with a different zone in document {1}", formsRegistrationZone.Description, refPage.DocumentDescription)
										});
										break;
									case ZoneMatchStatus.UnsafeMatch:
										conflictInfos.Add(testPage.DocumentIndex, new ZoneConflictDetail()
										{
											Left = formsRegistrationZone.OriginalLeft,
											Top = formsRegistrationZone.OriginalTop,
											Width = formsRegistrationZone.OriginalWidth,
											Height = formsRegistrationZone.OriginalHeight,
											Confidence = formsRegistrationZone.Score,
											Description = String.Format("Zone {0} does not overlap with same zone in document {1}", formsRegistrationZone.Description, refPage.DocumentDescription)
										});
										break;
								}
							}
						}

						// The caller owns the project returned by TrainProjectInMemory, so it is
						// disposed once its features have been read.
						testPageProject.Dispose();
					}
				}
			}
		}


		/// <summary>
		/// Tests if any of the zones of testPage is missing on refPage.
		/// A zone of testPage is missing if it physically does not overlap with any correspondingly named zone on refPage.
		/// </summary>
		/// <param name="testPage">The page to test.</param>
		/// <param name="refPage">The reference page.</param>
		/// <returns><code>true</code> if any of the zones in testPage does not exist on refPage, <code>false</code> otherwise.</returns>
		private static bool anyZoneMissing(TrainingLayoutPage testPage, TrainingLayoutPage refPage)
		{
			// if testPage is the reference page, no real check needs to be done
			if (refPage == testPage)
			{
				return false;
			}

			// for zone defined in testPage ...
			foreach (TrainingLayoutZone testZone in testPage.Zones)
			{
				// ... check corresponding zone on refPage ...
				double testLeftMM = (testZone.Left * _mmPerInch) / testPage.XResolution;
				// Each page converts with its own resolution, so zones from scans of different
				// resolution compare in millimetres, e.g. Left 600 at 600 dpi and Left 300 at 300
				// dpi both give 25.4 mm.
				double testTopMM = (testZone.Top * _mmPerInch) / testPage.YResolution;
				double testRightMM = ((testZone.Width * _mmPerInch) / testPage.XResolution) + testLeftMM;
				double testBottomMM = ((testZone.Height * _mmPerInch) / testPage.YResolution) + testTopMM;

				bool testZoneFound = false;
				// The overlap test is inclusive, so zones that only touch at an edge still count
				// as found; a zone with the right name lying elsewhere does not.
				foreach (TrainingLayoutZone refZone in refPage.Zones)
				{
					// compute coordinates in mm
					double refLeftMM = (refZone.Left * _mmPerInch) / refPage.XResolution;
					double refTopMM = (refZone.Top * _mmPerInch) / refPage.YResolution;
					double refRightMM = ((refZone.Width * _mmPerInch) / refPage.XResolution) + refLeftMM;
					double refBottomMM = ((refZone.Height * _mmPerInch) / refPage.YResolution) + refTopMM;

					// compare zones for overlap
					if ((refZone.ZoneName == testZone.ZoneName) && (testBottomMM >= refTopMM) && (testTopMM <= refBottomMM) && (testRightMM >= refLeftMM) && (testLeftMM <= refRightMM))
					{	// Yes! ... so this is *NOT* a missing zone
						testZoneFound = true;
						break;
					}
				}

				if (!testZoneFound)
				{	// found a "missing" zone on testPage
					// One unmatched zone is enough; a test page with no zones yields false.
					return true;
				}
			}

			// found no missing zone
			return false;
		}

		#endregion

		#region Classification with Single Page

		/// <summary>
		/// Creates a Taldetro classification project containing the FormsRegistration module and trains it with the given zones.
		/// </summary>
		/// <param name="testImage">Image of the training page.</param>
		/// <param name="zones">List of <see cref="TrainingLayoutZone"/>s.</param>
		/// <param name="layoutThreshold">Absolute threshold of the layout classification module.</param>
		/// <returns>The trained classification project.</returns>
		internal static Taldetro.Classification.Project TrainProjectInMemory(Taldetro.Image testImage, IList<TrainingLayoutZone> zones, double layoutThreshold)
		{
			// The project is returned undisposed; the caller must dispose it, as
			// MergeTrainingZones does.
			Taldetro.Classification.Project clsProject = new Taldetro.Classification.Project();
			{
				clsProject.AddFeatureLicense(1, "Gavia Zone Locator", "Alnonex GmbH", "", "<LICENSE_KEY>", "<LICENSE_SIGNATURE>");

				IClassificationModule clsModule = clsProject.AddClassificationModule("LayoutClassifier", ClassificationModuleType.SimpleClassificationModule);
				{
					clsModule.AbsoluteThreshold = layoutThreshold;
					clsModule.RelativeThreshold = 0d;

					LayoutClassifier layoutClassifier = new LayoutClassifier();
					{
						layoutClassifier.LayoutMode                = DocumentLayout.Form;
						layoutClassifier.EnableFormsRegistration   = true;
						layoutClassifier.FormsRegistrationInputThreshold = 0d;
						layoutClassifier.DetectOrientation         = false;
					}
					clsModule.AddClassifier(layoutClassifier);
				}

				Taldetro.Classification.DocumentType docType = clsProject.AddDocumentType("MyDocType", null);
				
				Taldetro.Classification.Document clsTestDoc = new Taldetro.Classification.Document()
				{
					AssignedDocumentTypeId = docType.DocTypeID,
					Pages = 
						{
							new Taldetro.Classification.Page()
						}
				};

				clsTestDoc.Pages[0].SetPageImage(testImage);

				TaggedTrainingDocument trainingDoc = new TaggedTrainingDocument(clsTestDoc, "trainingDoc");
				foreach (TrainingLayoutZone zone in zones)
				{
					// XmlDocumentTag takes top before left; pixel coordinates are passed
					// unchanged, and the zone name goes last, which MergeTrainingZones later
					// matches against feature descriptions.
					XmlDocumentTag tag = new XmlDocumentTag(docType.DocTypeID, zone.Top, zone.Left, zone.Width, zone.Height, 0, 1, zone.ZoneName);
					trainingDoc.AddTag(tag);
				}

				TaggedTrainingSet trainingSet = new TaggedTrainingSet();
				trainingSet.AddTrainingDocument(trainingDoc);
				clsProject.TrainClassification(trainingSet);
			}

			return clsProject;
		}


		/// <summary>
		/// Returns null when either argument is null, when classification gives no result or no
		/// final result, or when the final result names another document type; otherwise the page's
		/// "FormsRegistration" highlighting, also null if it is of another type.
		/// </summary>
		internal static FormsRegistrationFeatureHighlighting ClassifyPageImage(Taldetro.Classification.Project clsProject, Taldetro.Image image)
		{
			if ((clsProject == null) || (image == null))
			{
				return null;
			}

			// The image is wrapped in a new one-page document, because the project classifies
			// documents.
			Taldetro.Classification.Document clsPageDoc = new Taldetro.Classification.Document();
			Taldetro.Classification.Page clsPage = new Taldetro.Classification.Page();
			clsPageDoc.Pages.Add(clsPage);
			clsPage.SetPageImage(image);

			clsProject.ClassifyDocument(clsPageDoc);

			Taldetro.Classification.ClassificationResult clsResult = clsPageDoc.ClassificationResult;
			if (clsResult == null)
			{
				return null;
			}

			Taldetro.Classification.ClassificationResultItem finalResult = clsResult.GetFinalResult();
			if (finalResult == null)
			{   // no result... skip classification
				return null;
			}

			// layout classification result is irrelevant here as there is only one document type
			if (finalResult.DocumentTypeId != 1)
			{
				return null;
			}

			LayoutPageClsResult   clsPageResult = new LayoutPageClsResult();

			return clsPage.GetFeatureHighlighting("FormsRegistration") as FormsRegistrationFeatureHighlighting;
		}


		/// <summary>
		/// Rates one located zone against refPage in a fixed order: a same-named overlap gives
		/// SafeMatch; otherwise any overlap with a differently named zone gives WrongName;
		/// otherwise a same-named overlap after widening by 10 mm gives UnsafeMatch; otherwise
		/// Missing. Corrected coordinates are compared directly with reference zone pixels, edges
		/// inclusive.
		/// </summary>
		private static ZoneMatchStatus detectZoneMatchingStatus(FormsRegistrationFeature formsRegistrationZone, TrainingLayoutPage refPage)
		{
			if (formsRegistrationZone == null) { throw new ArgumentNullException("formsRegistrationZone"); }

			string myName = formsRegistrationZone.Description;
			int myCorrectedLeft = formsRegistrationZone.CorrectedLeft;
			int myCorrectedTop = formsRegistrationZone.CorrectedTop;
			int myCorrectedRight = formsRegistrationZone.CorrectedLeft + formsRegistrationZone.CorrectedWidth;
			int myCorrectedBottom = formsRegistrationZone.CorrectedTop + formsRegistrationZone.CorrectedHeight;

			// find a matching zone for formsregistration zone
			List<TrainingLayoutZone> refZones = refPage.Zones;
			foreach (TrainingLayoutZone zone in refZones)
			{
				if (myName == zone.ZoneName)
				{
					// zones have same name
					if ((myCorrectedBottom >= zone.Top) && (myCorrectedTop <= zone.Top + zone.Height) && (myCorrectedRight >= zone.Left) && (myCorrectedLeft <= zone.Left + zone.Width))
					{
						// zones have same name and positions are overlapping
						return ZoneMatchStatus.SafeMatch;
					}
				}
			}

			// Reached only when no same-named zone overlaps, so a zone overlapping both its
			// namesake and another zone stays SafeMatch.
			foreach (TrainingLayoutZone zone in refZones)
			{
				// check whether rectangles overlap...
				if ((myCorrectedBottom >= zone.Top) && (myCorrectedTop <= zone.Top + zone.Height) && (myCorrectedRight >= zone.Left) && (myCorrectedLeft <= zone.Left + zone.Width))
				{
					// rectangles overlap, verify that name is different
					if (myName != zone.ZoneName)
					{
						return ZoneMatchStatus.WrongName;
					}
				}
			}


			// 10 mm in reference pixels per side: at 300 dpi, Math.Round(10 * 300 / 25.4) =
			// Math.Round(118.11) = 118.
			int inflationX = (int)Math.Round(10d * refPage.XResolution / _mmPerInch);
			int inflationY = (int)Math.Round(10d * refPage.YResolution / _mmPerInch);

			myCorrectedLeft   -=  inflationX;
			myCorrectedTop    -=  inflationY;
			myCorrectedRight  +=  inflationX; 
			myCorrectedBottom +=  inflationY;

			foreach (TrainingLayoutZone zone in refZones)
			{
				if (myName == zone.ZoneName)
				{
					// zones have same name and inflated positions are overlapping
					if ((myCorrectedBottom >= zone.Top) && (myCorrectedTop <= zone.Top + zone.Height) && (myCorrectedRight >= zone.Left) && (myCorrectedLeft <= zone.Left + zone.Width))
					{
						return ZoneMatchStatus.UnsafeMatch;
					}
				}
			}

			return ZoneMatchStatus.Missing;
		}


		/// <summary>
		/// Missing is the first member, so it is the default value 0.
		/// </summary>
		internal enum ZoneMatchStatus : int
		{
			Missing,
			SafeMatch,
			UnsafeMatch,
			WrongName
		}


		#endregion


		#region Forms Registration

		/// <summary>
		/// Returns the first matching FormsRegistrationZone for the given zone details.
		/// </summary>
		/// <param name="formsRegistrationResult"></param>
		/// <param name="zoneName"></param>
		/// <param name="left"></param>
		/// <param name="top"></param>
		/// <param name="right"></param>
		/// <param name="bottom"></param>
		/// <returns></returns>
		internal static FormsRegistrationFeature FindFormsRegistrationZone(FormsRegistrationFeatureHighlighting formsRegistrationResult, string zoneName, int left, int top, int right, int bottom)
		{
			if (formsRegistrationResult == null)
			{
				return null;
			}

			for (int i = 0; i < formsRegistrationResult.FeatureCount; ++i)
			{
				FormsRegistrationFeature formsRegistrationZone = formsRegistrationResult.GetFeature(i) as FormsRegistrationFeature;

				// Compares the feature's original rather than corrected rectangle with one given
				// by right and bottom, edges inclusive; the first matching feature in order is
				// returned.
				if ((formsRegistrationZone.Description == zoneName) &&
					((formsRegistrationZone.OriginalTop + formsRegistrationZone.OriginalHeight) >= top) && (formsRegistrationZone.OriginalTop <= bottom) &&
					((formsRegistrationZone.OriginalLeft + formsRegistrationZone.OriginalWidth) >= left) && (formsRegistrationZone.OriginalLeft <= right))
				{
					return formsRegistrationZone;
				}
			}

			return null;
		}

		#endregion
	}
}

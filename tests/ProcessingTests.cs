/*
 * Exercises FeatureExtraction and Enrollment on samples captured through Stand. Extract wraps one
 * extraction and returns the set, with the feedback in its ref argument; EnrollmentSets turns
 * named fingers into enrollment feature sets. The tests cover feedback for good, light, dark and
 * blank images, extraction errors, a four-touch enrollment repeated after Clear and in reverse
 * order, and enrollment refusing a shortened set or sets from two fingers.
 */
using System;
using System.Linq;
using DPFP.Capture;
using DPFP.Error;
using DPFP.Processing;
using Xunit;

namespace DPFP.Tests
{
	public class ProcessingTests
	{
		/// <summary>
		/// Each call builds a new FeatureExtraction and FeatureSet, so calls share nothing but the
		/// feedback variable passed by ref.
		/// </summary>
		static FeatureSet Extract( Sample Sample, DataPurpose Purpose, ref CaptureFeedback Feedback )
		{
			FeatureSet set = new FeatureSet();
			new FeatureExtraction().CreateFeatureSet( Sample, Purpose, ref Feedback, ref set );
			return set;
		}

		static FeatureSet[] EnrollmentSets( params string[] Fingers )
		{
			CaptureFeedback feedback = CaptureFeedback.None;
			// All fingers go through one Stand.Capture, one sample per name in order; the shared
			// feedback value is never checked.
			return Stand.Capture( Fingers.Select( Stand.Finger ).ToArray() )
				.Select( sample => Extract( sample, DataPurpose.Enrollment, ref feedback ) ).ToArray();
		}

		[Fact]
		public void ExtractsFeatureSetsWithTheImagesFeedback()
		{
			Sample[] samples = Stand.Capture( Stand.Finger( "a1" ), Stand.Finger( "b1" ),
				Stand.Odd( "light", gray => gray / 4 + 192 ), Stand.Odd( "dark", gray => gray / 4 ) );
			CaptureFeedback feedback = CaptureFeedback.None;

			FeatureSet enrollment = Extract( samples[0], DataPurpose.Enrollment, ref feedback );
			Assert.Equal( CaptureFeedback.Good, feedback );
			// The reset makes the next assertion show that verification sets Good itself rather
			// than keeping the earlier value.
			feedback = CaptureFeedback.None;
			FeatureSet verification = Extract( samples[0], DataPurpose.Verification, ref feedback );
			Assert.Equal( CaptureFeedback.Good, feedback );
			Assert.True( enrollment.Size > 0 && verification.Size > 0 );
			// The same sample always gives the same bytes, while another finger's sample gives
			// different ones.
			Assert.Equal( enrollment.Bytes, Extract( samples[0], DataPurpose.Enrollment, ref feedback ).Bytes );
			Assert.NotEqual( enrollment.Bytes, Extract( samples[1], DataPurpose.Enrollment, ref feedback ).Bytes );

			Extract( samples[2], DataPurpose.Verification, ref feedback );
			Assert.Equal( CaptureFeedback.TooLight, feedback );
			Extract( samples[3], DataPurpose.Verification, ref feedback );
			Assert.Equal( CaptureFeedback.TooDark, feedback );
		}

		[Fact]
		public void ExtractionErrors()
		{
			// A constant 128 gives an image with no contrast at all.
			Sample[] samples = Stand.Capture( Stand.Finger( "a1" ), Stand.Odd( "blank", gray => 128 ) );
			CaptureFeedback feedback = CaptureFeedback.None;

			DPFPObjectException e = Assert.Throws<DPFPObjectException>(
				() => Extract( samples[0], DataPurpose.Unknown, ref feedback ) );
			Assert.Equal( ErrorCodes.DP_BAD_FTR_TYPE, e.ErrorCode );
			Assert.Equal( "The feature set purpose is not valid.", e.Message );

			e = Assert.Throws<DPFPObjectException>( () => Extract( samples[1], DataPurpose.Verification, ref feedback ) );
			Assert.Equal( ErrorCodes.DP_NO_FEATURE, e.ErrorCode );
			// Feedback is written even when extraction throws for lack of features.
			Assert.Equal( CaptureFeedback.LowContrast, feedback );

			e = Assert.Throws<DPFPObjectException>( () => Extract( new Sample(), DataPurpose.Verification, ref feedback ) );
			Assert.Equal( ErrorCodes.DP_INVALID_PARAMETER, e.ErrorCode );
		}

		[Fact]
		public void EnrollsFourTouchesOfOneFinger()
		{
			FeatureSet[] sets = EnrollmentSets( "a1", "a2", "a3", "a4" );
			Enrollment enrollment = new Enrollment();
			byte[] template = null;
			Template kept = null;
			for ( int round = 0; round < 2; round++ )
			{
				// A fresh or cleared Enrollment needs four sets, and its status stays Unknown
				// until the first one is added.
				Assert.Equal( 4u, enrollment.FeaturesNeeded );
				Assert.Equal( Enrollment.Status.Unknown, enrollment.TemplateStatus );
				for ( int i = 0; i < 3; i++ )
				{
					enrollment.AddFeatures( sets[i] );
					// Each set lowers the count by one, 3, 2, 1, and the status stays Insufficient
					// throughout.
					Assert.Equal( ( uint )( 3 - i ), enrollment.FeaturesNeeded );
					Assert.Equal( Enrollment.Status.Insufficient, enrollment.TemplateStatus );
				}
				// Reading Template before Ready throws instead of returning an empty template.
				DPFPObjectException e = Assert.Throws<DPFPObjectException>( () => enrollment.Template );
				Assert.Equal( ErrorCodes.DP_INVALID_PARAMETER, e.ErrorCode );
				Assert.Equal( "The template is not ready.", e.Message );

				enrollment.AddFeatures( sets[3] );
				Assert.Equal( 0u, enrollment.FeaturesNeeded );
				Assert.Equal( Enrollment.Status.Ready, enrollment.TemplateStatus );
				Assert.True( enrollment.Template.Size > 0 );
				if ( template != null )
					Assert.Equal( template, enrollment.Template.Bytes );
				template = enrollment.Template.Bytes;
				kept = enrollment.Template;
				// Clear brings back four needed and status Unknown, as the top of the next round
				// checks.
				enrollment.Clear();
				// Reversing twice leaves sets as a1 to a4 again after the loop.
				Array.Reverse( sets );
			}

			enrollment.AddFeatures( sets[0] );
			enrollment.AddFeatures( sets[1] );
			enrollment.AddFeatures( sets[2] );
			// Sets from a1 to a3, plus a fresh capture of a2 in place of a4, must give a different
			// template.
			enrollment.AddFeatures( EnrollmentSets( "a2" )[0] );
			Assert.NotEqual( template, enrollment.Template.Bytes );
			// A template handed out before keeps its data.
			Assert.Equal( template, kept.Bytes );
		}

		[Fact]
		public void EnrollmentRefusesSetsOfTheWrongSizeOrOfTwoFingers()
		{
			FeatureSet[] sets = EnrollmentSets( "a1", "a2", "a3", "b1" );
			Enrollment enrollment = new Enrollment();
			FeatureSet cut = new FeatureSet();
			// One byte short of a real set; offered fourth, after three good sets, it is refused
			// for its length.
			cut.DeSerialize( sets[3].Bytes.Take( sets[3].Size - 1 ).ToArray() );
			enrollment.AddFeatures( sets[0] );
			enrollment.AddFeatures( sets[1] );
			enrollment.AddFeatures( sets[2] );
			DPFPObjectException e = Assert.Throws<DPFPObjectException>( () => enrollment.AddFeatures( cut ) );
			Assert.Equal( ErrorCodes.DP_FTR_LEN_TOO_SHORT, e.ErrorCode );

			// The same three sets from finger a follow, then b1 from another finger.
			enrollment.Clear();
			enrollment.AddFeatures( sets[0] );
			enrollment.AddFeatures( sets[1] );
			enrollment.AddFeatures( sets[2] );
			e = Assert.Throws<DPFPObjectException>( () => enrollment.AddFeatures( sets[3] ) );
			Assert.Equal( ErrorCodes.DP_NO_FEATURE, e.ErrorCode );
			// Mixing fingers leaves the status Failed, the state that the handler in Program
			// checks before it clears.
			Assert.Equal( Enrollment.Status.Failed, enrollment.TemplateStatus );
			Assert.Equal( "Failed to create a template from the feature sets.", e.Message );
		}
	}
}

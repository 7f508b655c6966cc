/*
 * Declares the operations the tools drive in SolidWorks: obtaining a session, creating a part,
 * reading the model and selection, checking a modelling step, and building sketches and features.
 * Each sketch and feature call takes one parameters object of its own type. The read and verify
 * calls return snapshot and result objects instead of text, and NewPart returns nothing.
 */
namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// The SolidWorks operations the tools call. Sketch and feature methods act on the active
    /// document and return a text result for the agent.
    /// </summary>
    internal interface ISolidWorksController
    {
        SolidWorksConnectionInfo EnsureSolidWorksSession();
        void NewPart();
        SolidWorksArchitectureSnapshot ReadCurrentArchitecture();
        SolidWorksSelectionSnapshot ReadCurrentSelection();
        SolidWorksStepVerificationResult VerifyCurrentModelStep(SolidWorksStepVerificationParameters parameters);
        /// <summary>
        /// Accepts one of the three standard planes in SolidWorksReferencePlane.
        /// </summary>
        string SelectReferencePlane(SolidWorksReferencePlane plane);
        /// <summary>
        /// The offset is given in millimetres, per the parameter name; reverse and featureName are
        /// passed as the caller gives them.
        /// </summary>
        string ReferencePlaneFeature(string referenceName, double offsetDistanceMillimeters, bool reverse, string featureName);
        string CreateSketch(string targetName);
        string Create3DSplinePath(SolidWorks3DSplinePathParameters parameters);
        string EditSketch(string sketchName);
        string ExitSketch();
        string SketchLine(SolidWorksSketchLineParameters parameters);
        /// <summary>
        /// Takes the same parameters type as SketchLine.
        /// </summary>
        string SketchCenterline(SolidWorksSketchLineParameters parameters);
        string SketchCircle(SolidWorksSketchCircleParameters parameters);
        string SketchArc(SolidWorksSketchArcParameters parameters);
        string SketchRectangle(SolidWorksSketchRectangleParameters parameters);
        string SketchPolygon(SolidWorksSketchPolygonParameters parameters);
        string SketchSpline(SolidWorksSketchSplineParameters parameters);
        string SketchEllipse(SolidWorksSketchEllipseParameters parameters);
        string SketchText(SolidWorksSketchTextParameters parameters);
        string SketchLinearPattern(SolidWorksSketchLinearPatternParameters parameters);
        string SketchCircularPattern(SolidWorksSketchCircularPatternParameters parameters);
        string SketchMirror(SolidWorksSketchMirrorParameters parameters);
        string SketchOffset(SolidWorksSketchOffsetParameters parameters);
        string AddSketchConstraint(SolidWorksSketchConstraintParameters parameters);
        string AddSketchDimension(SolidWorksSketchDimensionParameters parameters);
        /// <summary>
        /// Besides the standard features, the list includes gear, annular wedge and rounded polygon
        /// builders, each with its own parameters type.
        /// </summary>
        string ExtrudeFeature(SolidWorksExtrudeFeatureParameters parameters);
        string RevolveFeature(SolidWorksRevolveFeatureParameters parameters);
        string SweepFeature(SolidWorksSweepFeatureParameters parameters);
        string SweepProfileFeature(SolidWorksSweepProfileFeatureParameters parameters);
        string MirrorFeature(SolidWorksMirrorFeatureParameters parameters);
        string LinearPatternFeature(SolidWorksLinearPatternFeatureParameters parameters);
        string HoleWizardFeature(SolidWorksHoleWizardFeatureParameters parameters);
        string InvoluteSpurGearFeature(SolidWorksInvoluteSpurGearFeatureParameters parameters);
        string SimplifiedSpurGearFeature(SolidWorksSimplifiedSpurGearFeatureParameters parameters);
        string AnnularWedgeFeature(SolidWorksAnnularWedgeFeatureParameters parameters);
        string RoundedPolygonCutoutFeature(SolidWorksRoundedPolygonCutoutFeatureParameters parameters);
        string RoundedPolygonFeature(SolidWorksRoundedPolygonFeatureParameters parameters);
        string FilletFeature(SolidWorksFilletFeatureParameters parameters);
        string ChamferFeature(SolidWorksChamferFeatureParameters parameters);
    }
}

// Plain stand-in for SolidWorks and its interop assemblies: the sldworks interfaces and members the project calls,
// as plain (non-COM) types. The in-memory application behind them is in Model.cs.
namespace SolidWorks.Interop.sldworks
{
    /// <summary>
    /// In the SolidWorks interop, SldWorks derives from ISldWorks and from the application event
    /// interface, so callers can subscribe to application events; here it has no base interface and
    /// declares no events.
    /// </summary>
    public interface SldWorks
    {
        object ActiveDoc { get; }
        bool Visible { get; set; }
        bool StartupProcessCompleted { get; }
        object NewPart();
        void GetBuildNumbers2(out string baseVersion, out string currentVersion, out string hotFixes);
        string GetExecutablePath();
        int GetLatestSupportedFileVersion();
        int GetProcessID();
        string RevisionNumber();
    }

    /// <summary>
    /// In the SolidWorks interop, IModelDoc2 declares the document members and ModelDoc2 only
    /// inherits them, so Extension, FeatureManager, SketchManager and the rest can be reached
    /// through an IModelDoc2 reference; here IModelDoc2 holds just these two members, and the
    /// others are reachable only through ModelDoc2.
    /// </summary>
    public interface IModelDoc2
    {
        object FirstFeature();
        object SelectionManager { get; }
    }

    public interface ModelDoc2 : IModelDoc2
    {
        ModelDocExtension Extension { get; }
        FeatureManager FeatureManager { get; }
        SketchManager SketchManager { get; }
        ConfigurationManager ConfigurationManager { get; }
        string MaterialIdName { get; set; }
        object AddDimension2(double x, double y, double z);
        object AddRadialDimension2(double x, double y, double z);
        object AddDiameterDimension2(double x, double y, double z);
        void ClearSelection2(bool all);
        bool ForceRebuild3(bool topOnly);
        object GetConfigurationByName(string name);
        object GetConfigurationNames();
        object GetFirstAnnotation2();
        string GetPathName();
        string GetTitle();
        int GetType();
        void GraphicsRedraw2();
        SketchText IInsertSketchText(double x, double y, double z, string text, int alignment, int flipDirection, int horizontalMirror, int widthFactor, int spaceBetweenChars);
        void SketchAddConstraints(string id);
        bool SketchMirror();
    }

    public interface PartDoc
    {
        object GetBodies2(int bodyType, bool visibleOnly);
        string GetMaterialPropertyName2(string configName, out string database);
    }

    public interface DrawingDoc
    {
        object GetFirstView();
    }

    public interface View
    {
        string GetName2();
        object GetNextView();
        string ReferencedConfiguration { get; }
        ModelDoc2 ReferencedDocument { get; }
    }

    public interface ModelDocExtension
    {
        object CreateMassProperty();
        CustomPropertyManager get_CustomPropertyManager(string configName);
        object GetPersistReference3(object dispatch);
        object GetObjectByPersistReference3(object persistId, out int errorCode);
        bool SaveAs(string name, int version, int options, object exportData, ref int errors, ref int warnings);
        bool SelectByID2(string name, string type, double x, double y, double z, bool append, int mark, Callout callout, int selectOption);
        bool SelectByRay(double x, double y, double z, double dirX, double dirY, double dirZ, double radius, int type, bool append, int mark, int option);
    }

    public interface Callout { }

    public interface CustomPropertyManager
    {
        int Get5(string name, bool useCached, out string value, out string resolvedValue, out bool wasResolved);
        object GetNames();
        string GetType(string name);
    }

    public interface ConfigurationManager
    {
        Configuration ActiveConfiguration { get; }
    }

    public interface Configuration
    {
        string Name { get; set; }
        string Description { get; set; }
        bool NeedsRebuild { get; }
        Component2 GetRootComponent3(bool resolve);
    }

    public interface Component2
    {
        string Name2 { get; set; }
        string ReferencedConfiguration { get; set; }
        int Visible { get; set; }
        object GetChildren();
        string GetPathName();
        int GetSuppression();
    }

    public interface MassProperty
    {
        object CenterOfMass { get; }
        double Mass { get; }
        double Volume { get; }
        double SurfaceArea { get; }
    }

    public interface Annotation
    {
        object GetNext3();
        object GetSpecificAnnotation();
        int GetType();
    }

    public interface DisplayDimension
    {
        Dimension GetDimension();
        Dimension GetDimension2(int index);
        string GetNameForSelection();
    }

    public interface Dimension
    {
        string FullName { get; }
        string Name { get; set; }
        double SystemValue { get; set; }
        int GetType();
    }

    /// <summary>
    /// As with the document interfaces, SolidWorks declares GetBody, IGetBody2, GetDefinition,
    /// GetFaces, IsSuppressed and ModifyDefinition on IFeature itself; here they exist only on
    /// Feature, so a reference typed as IFeature cannot reach them.
    /// </summary>
    public interface IFeature
    {
        string Name { get; set; }
        object GetFirstSubFeature();
        object GetNextFeature();
        object GetNextSubFeature();
        object GetSpecificFeature2();
        string GetTypeName2();
        bool Select2(bool append, int mark);
    }

    public interface Feature : IFeature
    {
        object GetBody();
        Body2 IGetBody2();
        object GetDefinition();
        object GetFaces();
        bool IsSuppressed();
        bool ModifyDefinition(object definition, object topDoc, object component);
    }

    public interface ILinearPatternFeatureData
    {
        bool BodyPattern { get; set; }
        bool PropagateVisualProperty { get; set; }
        bool AccessSelections(object topDoc, object component);
        void ReleaseSelectionAccess();
    }

    public interface IMirrorPatternFeatureData
    {
        bool PropagateVisualProperty { get; set; }
        bool AccessSelections(object topDoc, object component);
        void ReleaseSelectionAccess();
    }

    public interface IMirrorSolidFeatureData
    {
        bool PropagateVisualProperty { get; set; }
        bool AccessSelections(object topDoc, object component);
        void ReleaseSelectionAccess();
    }

    public interface FeatureManager
    {
        Feature FeatureExtrusion3(bool sd, bool flip, bool dir, int t1, int t2, double d1, double d2, bool dchk1, bool dchk2, bool ddir1, bool ddir2, double dang1, double dang2, bool offsetReverse1, bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool merge, bool useFeatScope, bool useAutoSelect, int t0, double startOffset, bool flipStartOffset);
        Feature FeatureExtrusionThin2(bool sd, bool flip, bool dir, int t1, int t2, double d1, double d2, bool dchk1, bool dchk2, bool ddir1, bool ddir2, double dang1, double dang2, bool offsetReverse1, bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool merge, double thk1, double thk2, double endThk, int revThinDir, int capEnds, bool addBends, double bendRad, bool useFeatScope, bool useAutoSelect, int t0, double startOffset, bool flipStartOffset);
        Feature FeatureCut4(bool sd, bool flip, bool dir, int t1, int t2, double d1, double d2, bool dchk1, bool dchk2, bool ddir1, bool ddir2, double dang1, double dang2, bool offsetReverse1, bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool normalCut, bool useFeatScope, bool useAutoSelect, bool assemblyFeatureScope, bool autoSelectComponents, bool propagateFeatureToParts, int t0, double startOffset, bool flipStartOffset, bool optimizeGeometry);
        Feature FeatureCutThin2(bool sd, bool flip, bool dir, int t1, int t2, double d1, double d2, bool dchk1, bool dchk2, bool ddir1, bool ddir2, double dang1, double dang2, bool offsetReverse1, bool offsetReverse2, bool translateSurface1, bool translateSurface2, double thk1, double thk2, double endThk, int revThinDir, int capEnds, bool useFeatScope, double bendRad, bool useAutoSelect, bool assemblyFeatureScope, int t0, double startOffset, bool flipStartOffset);
        object FeatureFillet(int options, double r1, int ftyp, int overflowType, object radii, object setBackDistances, object pointRadiusArray);
        Feature InsertFeatureChamfer(int options, int chamferType, double width, double angle, double otherDist, double vertexChamDist1, double vertexChamDist2, double vertexChamDist3);
        Feature InsertMirrorFeature2(bool bodyMirror, bool geometryPattern, bool merge, bool knit, int scopeOptions);
        Feature FeatureLinearPattern5(int num1, double spacing1, int num2, double spacing2, bool flipDir1, bool flipDir2, string dName1, string dName2, bool geometryPattern, bool varySketch, bool hasOffset1, bool hasOffset2, bool ctrlByRatio1, bool ctrlByRatio2, bool offsetReverse1, bool offsetReverse2, bool synchronizeSubFeatures, bool propagateVisualProperty, int spacingType1, int spacingType2, bool bodyPattern, bool autoSelect);
        Feature FeatureRevolve2(bool singleDir, bool isSolid, bool isThin, bool isCut, bool reverseDir, bool bothDirectionUpToSameEntity, int dir1Type, int dir2Type, double dir1Angle, double dir2Angle, bool offsetReverse1, bool offsetReverse2, double offsetDistance1, double offsetDistance2, int thinType, double thinThickness1, double thinThickness2, bool merge, bool useFeatScope, bool useAutoSelect);
        Feature HoleWizard5(int genericHoleType, int standardIndex, int fastenerTypeIndex, string sSSize, short endType, double diameter, double depth, double length, double value1, double value2, double value3, double value4, double value5, double value6, double value7, double value8, double value9, double value10, double value11, double value12, string threadClass, bool revDir, bool featureScope, bool autoSelect, bool assemblyFeatureScope, bool autoSelectComponents, bool propagateFeatureToParts);
        Feature InsertProtrusionSwept4(bool propagate, bool alignment, int twistCtrlOption, bool keepTangency, bool bAdvancedSmoothing, int startMatchingType, int endMatchingType, bool isThinBody, double thickness1, double thickness2, int thinType, int pathAlign, bool merge, bool useFeatScope, bool useAutoSelect, double twistAngle, bool mergeSmoothFaces, bool circularProfile, double circularProfileDiameter, int directionOption);
        Feature InsertCutSwept5(bool propagate, bool alignment, int twistCtrlOption, bool keepTangency, bool bAdvancedSmoothing, int startMatchingType, int endMatchingType, bool isThinBody, double thickness1, double thickness2, int thinType, int pathAlign, bool useFeatScope, bool useAutoSelect, double twistAngle, bool mergeSmoothFaces, bool assemblyFeatureScope, bool autoSelectComponents, bool propagateFeatureToParts, bool circularProfile, double circularProfileDiameter, int directionOption);
        object InsertRefPlane(int firstConstraint, double firstConstraintAngleOrDistance, int secondConstraint, double secondConstraintAngleOrDistance, int thirdConstraint, double thirdConstraintAngleOrDistance);
    }

    public interface SketchManager
    {
        Sketch ActiveSketch { get; }
        bool AddToDB { get; set; }
        bool AutoSolve { get; set; }
        bool DisplayWhenAdded { get; set; }
        void InsertSketch(bool updateEditRebuild);
        void Insert3DSketch(bool updateEditRebuild);
        SketchSegment CreateLine(double x1, double y1, double z1, double x2, double y2, double z2);
        SketchSegment CreateCenterLine(double x1, double y1, double z1, double x2, double y2, double z2);
        SketchSegment CreateCircleByRadius(double xc, double yc, double zc, double radius);
        SketchSegment CreateArc(double xc, double yc, double zc, double x1, double y1, double z1, double x2, double y2, double z2, short direction);
        SketchSegment CreateEllipse(double xc, double yc, double zc, double xMajor, double yMajor, double zMajor, double xMinor, double yMinor, double zMinor);
        object CreateCornerRectangle(double x1, double y1, double z1, double x2, double y2, double z2);
        object CreateCenterRectangle(double xc, double yc, double zc, double x2, double y2, double z2);
        object CreatePolygon(double xc, double yc, double zc, double xp, double yp, double zp, int sides, bool inscribed);
        SketchSegment CreateSpline(object pointData);
        SketchSegment CreateSpline2(object pointData, bool simulateNaturalEnds);
        bool SketchOffset(double offset, bool bothDirections, bool chain, bool capEnds, bool makeConstruction, bool addDimensions);
        bool CreateLinearSketchStepAndRepeat(int numX, int numY, double spacingX, double spacingY, double angleX, double angleY, string deleteInstances, bool xSpacingDim, bool ySpacingDim, bool angleDim, bool createNumOfInstancesDimInXDir, bool createNumOfInstancesDimInYDir);
        bool CreateCircularSketchStepAndRepeat(double arcRadius, double arcAngle, int patternNum, double patternSpacing, bool patternRotate, string deleteInstances, bool radiusDim, bool angleDim, bool createNumOfInstancesDim);
    }

    public interface Sketch
    {
        object GetSketchSegments();
        object GetSketchPoints2();
    }

    /// <summary>
    /// In SolidWorks, ISketchSegment also declares GetLength, GetName, GetType and Select2; here
    /// only ConstructionGeometry is on it, and the other members need a SketchSegment reference.
    /// </summary>
    public interface ISketchSegment
    {
        bool ConstructionGeometry { get; set; }
    }

    public interface SketchSegment : ISketchSegment
    {
        double GetLength();
        string GetName();
        int GetType();
        bool Select2(bool append, int mark);
        bool SelectByMark(bool append, int mark);
    }

    public interface ISketchText
    {
        TextFormat IGetTextFormat();
        bool ISetTextFormat(bool useDoc, TextFormat textFormat);
    }

    public interface SketchText : ISketchText { }

    public interface ITextFormat
    {
        bool Bold { get; set; }
        bool Italic { get; set; }
        bool Underline { get; set; }
        double CharHeight { get; set; }
        double Escapement { get; set; }
        string TypeFaceName { get; set; }
    }

    public interface TextFormat : ITextFormat { }

    /// <summary>
    /// In SolidWorks, CreateSelectData and GetSelectedObject6 are ISelectionMgr members; here they
    /// sit only on SelectionMgr, so an ISelectionMgr reference offers just the four members below.
    /// </summary>
    public interface ISelectionMgr
    {
        int GetSelectedObjectCount2(int mark);
        int GetSelectedObjectType3(int index, int mark);
        object GetSelectedObjectsFace(int index, int mark);
        bool GetSelectionSpecification(int index, out string selectByName, out string objectTypeName, out int selectType, out double x, out double y, out double z);
    }

    public interface SelectionMgr : ISelectionMgr
    {
        SelectData CreateSelectData();
        object GetSelectedObject6(int index, int mark);
    }

    public interface SelectData
    {
        int Mark { get; set; }
    }

    public interface Entity
    {
        bool Select2(bool append, int mark);
        bool Select4(bool append, SelectData data);
    }

    public interface Body2
    {
        string Name { get; set; }
        bool Visible { get; }
        object GetFaces();
        object GetEdges();
        int GetFaceCount();
        object GetMassProperties(double density);
        string GetSelectionId();
        int GetType();
        bool Select(bool append, int mark);
        bool Select2(bool append, SelectData data);
    }

    /// <summary>
    /// In SolidWorks, IFace2 itself declares GetArea, GetBody, GetBox, GetFeature and the other
    /// face members; here IFace2 has only GetSurface, and the rest need a Face2 reference.
    /// </summary>
    public interface IFace2
    {
        object GetSurface();
    }

    public interface Face2 : IFace2
    {
        double GetArea();
        object GetBody();
        object GetBox();
        int GetFaceId();
        object GetFeature();
        Feature GetSeedFeature();
    }

    /// <summary>
    /// In SolidWorks, ISurface also declares IsCylinder, IsCone, IsSphere, IsTorus and the other
    /// type tests; here only IsPlane is on ISurface, so the other tests need a Surface reference.
    /// </summary>
    public interface ISurface
    {
        bool IsPlane();
    }

    public interface Surface : ISurface
    {
        bool IsCylinder();
        bool IsCone();
        bool IsSphere();
        bool IsTorus();
        bool IsRevolved();
        bool IsSwept();
    }

    public interface Edge
    {
        Body2 GetBody();
        object GetCurve();
        CurveParamData GetCurveParams3();
        object GetStartVertex();
        object GetEndVertex();
        object GetTwoAdjacentFaces2();
    }

    public interface Vertex
    {
        object GetPoint();
    }

    public interface Curve
    {
        object Evaluate2(double parameter, int numDerivs);
        double GetLength3(double startParam, double endParam);
        bool IsLine();
        bool IsCircle();
        bool IsEllipse();
        bool IsBcurve();
    }

    public interface CurveParamData
    {
        object StartPoint { get; }
        object EndPoint { get; }
        double UMinValue { get; }
        double UMaxValue { get; }
    }
}

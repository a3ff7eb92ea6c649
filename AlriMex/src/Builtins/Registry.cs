/*
 * Builds the lookup table that pairs name strings with static analysis, chart and worksheet
 * methods. The one method creates a new list on each call, appends one wrapper object per name,
 * and returns it, keeping no state between calls. Each entry takes a key string and a method group
 * and is wrapped as Builtin, PureBuiltin or SafeBuiltin. The key string, not the C# method name,
 * is the name stored in the entry, so the two can differ in spelling, casing or length.
 */
using System.Collections.Generic;
using AlriMex.Templates;

namespace AlriMex.Builtins;

/// <summary>Registry of built-in functions.</summary>
public static class Registry
{
    /// <summary>
    /// Returns a newly allocated list on every call, so two callers never share one instance and
    /// either may add or remove entries without affecting the other. The cost is that every wrapper
    /// is rebuilt on each call, so a caller that looks up names often should keep the result. The
    /// declared type is ICollection, which offers Add, Remove, Contains and Count but no indexer,
    /// so positional access needs enumeration or a cast.
    /// </summary>
    public static ICollection<IBuiltin> GetFunctionRegistry()
    {
        // A List keeps insertion order and accepts duplicates. Adding the same key twice would
        // leave two entries, and which one is used is decided by whatever reads the collection.
        // Enumeration yields entries in the order of the Add calls below.
        var registry = new List<IBuiltin>();
        // The second argument is a method group that is converted to a delegate when the wrapper
        // is constructed. The method is not run while the registry is built, so building it
        // performs no analysis or worksheet work.
        registry.Add(new Builtin("chartCompareSeveralContinuousVariables", ChartExplorer.CompareSeveralContinuousVariables));
        // The key and the method name differ in casing: the key ends in "CI", while the method
        // ends in "Ci". Renaming the C# method leaves the key unchanged, and editing the key
        // changes the name under which this entry is stored.
        registry.Add(new PureBuiltin("calcSimpleLinearRegressionCI", Regress.CalcSimpleLinearRegressionCi));
        registry.Add(new Builtin("convertUnits", Sheet.ConvertUnits));
        // All ten dist entries map to Distribution methods and all use the Builtin wrapper. The
        // wrapper type is chosen line by line, so changing one constructor changes only that
        // entry.
        registry.Add(new Builtin("distBinomial", Distribution.DistBinomial));
        registry.Add(new Builtin("distChiSquare", Distribution.DistChiSquare));
        registry.Add(new Builtin("distF", Distribution.DistF));
        registry.Add(new Builtin("distKendall", Distribution.DistKendall));
        registry.Add(new Builtin("distNonCentralT", Distribution.DistNonCentralT));
        registry.Add(new Builtin("distNormal", Distribution.DistNormal));
        registry.Add(new Builtin("distPoisson", Distribution.DistPoisson));
        registry.Add(new Builtin("distQ", Distribution.DistQ));
        registry.Add(new Builtin("distSpearman", Distribution.DistSpearman));
        registry.Add(new Builtin("distT", Distribution.DistT));
        // The import and export pair both use Builtin. They are registered under separate keys, so
        // either can be removed without affecting the other.
        registry.Add(new Builtin("fileExportWorksheet", ImportExport.FileExportWorksheet));
        registry.Add(new Builtin("fileImportWorksheet", ImportExport.FileImportWorksheet));
        // From here through the ProbitOrLogit entry, every key maps to a Regress method and every
        // entry uses PureBuiltin. Other Regress entries further down use SafeBuiltin, so the class
        // alone does not decide the wrapper.
        registry.Add(new PureBuiltin("gridLogisticRegressionFit", Regress.GridLogisticRegressionFit));
        registry.Add(new PureBuiltin("gridPoissonRegressionFit", Regress.GridPoissonRegressionFit));
        registry.Add(new PureBuiltin("opPoissonRegressionIrrMakeDichotomousCovariates", Regress.OpPoissonRegressionIrrMakeDichotomousCovariates));
        registry.Add(new PureBuiltin("plotLogisticRegressionDiagnostics", Regress.PlotLogisticRegressionDiagnostics));
        registry.Add(new PureBuiltin("plotPredictionInterval", Regress.PlotPredictionInterval));
        registry.Add(new PureBuiltin("plotProbit", Regress.PlotProbit));
        registry.Add(new PureBuiltin("plotResidualsSimple", Regress.PlotResidualsSimple));
        registry.Add(new PureBuiltin("plotSeCi", Regress.PlotSeCi));
        registry.Add(new PureBuiltin("plotSimpleLinearRegression", Regress.PlotSimpleLinearRegression));
        registry.Add(new PureBuiltin("plotMultipleLinearRegressionResiduals", Regress.PlotMultipleLinearRegressionResiduals));
        // This key begins with an uppercase letter, unlike its neighbours, and is stored exactly
        // as written. A lookup spelled with a lowercase first letter matches it only if the reader
        // compares keys without regard to case.
        registry.Add(new PureBuiltin("ProbitOrLogitDataHasControls", Regress.ProbitOrLogitDataHasControls));
        registry.Add(new Builtin("quickSummary", Describe.QuickSummary));
        // Wrapper choice varies inside one class. Survival has SafeBuiltin here and for
        // rptKaplanMeier and rptLogRank, but PureBuiltin for the follow-up lifetable and
        // rptLogRankPreprocess entries.
        registry.Add(new SafeBuiltin("rptAbridgedLifetable", Survival.RptAbridgedLifetable));
        registry.Add(new SafeBuiltin("rptAgreement", Anova.RptAgreement));
        registry.Add(new SafeBuiltin("rptAreaUnderCurve", Regress.RptAreaUnderCurve));
        registry.Add(new PureBuiltin("rptBonferroni", Anova.RptBonferroni));
        // The rpt keys run roughly alphabetically, but not in ordinal order. This entry comes
        // before rptChi2by2 even though '2' sorts before 'G' ordinally. Code that needs a sorted
        // list must sort the result itself.
        registry.Add(new SafeBuiltin("rptChiGFSimulateExactP", Tables.RptChiGfSimulateExactP));
        registry.Add(new PureBuiltin("rptChiSquareGoodnessOfFit", Tables.RptChiSquareGoodnessOfFit));
        registry.Add(new SafeBuiltin("rptChi2by2", Chi.RptChi2By2));
        registry.Add(new PureBuiltin("rptChi2byNLinearTrend", Chi.RptChi2ByNLinearTrend));
        registry.Add(new PureBuiltin("rptChi2byNWithoutTrend", Chi.RptChi2ByNWithoutTrend));
        registry.Add(new PureBuiltin("rptChi2byNWithTrend", Chi.RptChi2ByNWithTrend));
        registry.Add(new SafeBuiltin("rptChi2byNWithTrendSimulateExactP", Chi.RptChi2ByNWithTrendSimulateExactP));
        registry.Add(new SafeBuiltin("rptChiMantel", Chi.RptChiMantel));
        registry.Add(new Builtin("rptChiRbyC", Chi.RptChiRbyC));
        registry.Add(new PureBuiltin("rptChiWoolf", Chi.RptChiWoolf));
        // This key extends rptChiWoolf but maps to Tables rather than Chi. Likewise rptKappaScreen
        // maps to Analysis while rptKappa maps to Tables. To find an implementation, follow the
        // method group rather than the key prefix.
        registry.Add(new PureBuiltin("rptChiWoolfWorksheet", Tables.RptChiWoolfWorksheet));
        registry.Add(new PureBuiltin("rptCiMeanY", Regress.RptCiMeanY));
        registry.Add(new PureBuiltin("rptConditionalLogisticRegression", RegressRpt.RptConditionalLogisticRegression));
        registry.Add(new PureBuiltin("rptCoxBaselineToReport", Coxreg.RptCoxBaselineToReport));
        registry.Add(new PureBuiltin("rptCoxBaselineToWorksheet", Coxreg.RptCoxBaselineToWorksheet));
        registry.Add(new PureBuiltin("rptCoxHazardPlots", Coxreg.RptCoxHazardPlots));
        registry.Add(new PureBuiltin("rptCoxHazardRatios", Coxreg.RptCoxHazardRatios));
        registry.Add(new PureBuiltin("rptCoxModelAnalysis", Coxreg.RptCoxModelAnalysis));
        registry.Add(new PureBuiltin("rptCoxRegression", Coxreg.RptCoxRegression));
        // Each Preprocess step is registered under its own key beside its main entry, as are
        // rptCrosstabsPreprocess, rptGroupedCovariancePreprocess and rptLogRankPreprocess.
        // Removing the main entry leaves its Preprocess entry in place, and the reverse also
        // holds.
        registry.Add(new PureBuiltin("rptCoxRegressionPreprocess", Coxreg.RptCoxRegressionPreprocess));
        registry.Add(new PureBuiltin("rptCoxResiduals", Coxreg.RptCoxResiduals));
        registry.Add(new PureBuiltin("rptCronbach", Regress.RptCronbach));
        registry.Add(new PureBuiltin("rptCrossover", Anova.RptCrossover));
        registry.Add(new Builtin("rptCrosstabs", Tables.RptCrosstabs));
        registry.Add(new Builtin("rptCrosstabsPreprocess", Tables.RptCrosstabsPreprocess));
        registry.Add(new PureBuiltin("rptCuzick", Nonparametric.RptCuzick));
        registry.Add(new SafeBuiltin("rptDiversity", Nonparametric.RptDiversity));
        registry.Add(new PureBuiltin("rptDunnett", Anova.RptDunnett));
        // Every Meta entry in this list uses SafeBuiltin. That covers rptEffect, rptMantel, the
        // four rptMeta keys, rptPetoMeta, rptProportionMeta, rptRelativeRiskMeta and
        // rptRiskDifferenceMeta.
        registry.Add(new SafeBuiltin("rptEffect", Meta.RptEffect));
        registry.Add(new PureBuiltin("rptEqualityOfVariance", Anova.RptEqualityOfVariance));
        registry.Add(new PureBuiltin("rptExactFisher", Exact.RptExactFisher));
        registry.Add(new PureBuiltin("rptExactFisherX", Exact.RptExactFisherX));
        registry.Add(new PureBuiltin("rptExactMcNamar", Exact.RptExactMcNamar));
        registry.Add(new SafeBuiltin("rptExactORCML", Exact.RptExactORCML));
        registry.Add(new PureBuiltin("rptExactSign", Exact.RptExactSign));
        registry.Add(new PureBuiltin("rptFollowUpLifetable", Survival.RptFollowUpLifetable));
        registry.Add(new PureBuiltin("rptFollowUpLifetableCalculateNatst", Survival.RptFollowUpLifetableCalculateNatst));
        registry.Add(new PureBuiltin("rptFrequency", Describe.RptFrequency));
        registry.Add(new PureBuiltin("rptFriedman", Nonparametric.RptFriedman));
        // All six SimulateExactP keys use SafeBuiltin, while their non-simulated counterparts
        // differ. For example, rptFriedman on the line above uses PureBuiltin, and the Kruskal and
        // Kappa pairs below follow the same split.
        registry.Add(new SafeBuiltin("rptFriedmanSimulateExactP", Nonparametric.RptFriedmanSimulateExactP));
        registry.Add(new PureBuiltin("rptFrMultiple", Nonparametric.RptFrMultiple));
        registry.Add(new SafeBuiltin("rptGini", Nonparametric.RptGini));
        registry.Add(new PureBuiltin("rptGroupedCovariance", RegressRpt.RptGroupedCovariance));
        registry.Add(new PureBuiltin("rptGroupedCovariancePreprocess", RegressRpt.RptGroupedCovariancePreprocess));
        registry.Add(new PureBuiltin("rptGroupedLinearity", RegressRpt.RptGroupedLinearity));
        registry.Add(new PureBuiltin("rptInterpolateXY", Regress.RptInterpolateXY));
        registry.Add(new PureBuiltin("rptInterpolateYX", Regress.RptInterpolateYX));
        // The key is longer than the method name: "rptKaplanMeier" maps to Survival.RptKaplan. A
        // text search for the key will not find the method, and the key rptKaplanMeierPlots on the
        // next line maps to RptKaplanMeierPlots.
        registry.Add(new SafeBuiltin("rptKaplanMeier", Survival.RptKaplan));
        registry.Add(new PureBuiltin("rptKaplanMeierPlots", Survival.RptKaplanMeierPlots));
        registry.Add(new SafeBuiltin("rptKappa", Tables.RptKappa));
        registry.Add(new SafeBuiltin("rptKappaScreen", Analysis.RptKappaScreen));
        registry.Add(new SafeBuiltin("rptKappaSimulateExactP", Tables.RptKappaSimulateExactP));
        registry.Add(new PureBuiltin("rptKappaSizeWeights", Tables.RptKappaSizeWeights));
        registry.Add(new SafeBuiltin("rptKendall", Nonparametric.RptKendall));
        registry.Add(new PureBuiltin("rptKruskal", Nonparametric.RptKruskal));
        registry.Add(new SafeBuiltin("rptKruskalSimulateExactP", Nonparametric.RptKruskalSimulateExactP));
        registry.Add(new PureBuiltin("rptKwMultiple", Nonparametric.RptKwMultiple));
        registry.Add(new PureBuiltin("rptLatin", Anova.RptLatin));
        registry.Add(new PureBuiltin("rptLinearizedEstimates", Regress.RptLinearizedEstimates));
        registry.Add(new PureBuiltin("rptLinearizedEstimateInterpolation", Regress.RptLinearizedEstimateInterpolation));
        registry.Add(new PureBuiltin("rptLinearizedEstimatePlot", Regress.RptLinearizedEstimatePlot));
        registry.Add(new SafeBuiltin("rptLogisticRegression", Regress.RptLogisticRegression));
        registry.Add(new SafeBuiltin("rptLogisticRegressionBootstrap", Regress.RptLogisticRegressionBootstrap));
        registry.Add(new PureBuiltin("rptLogisticRegressionClassification", Regress.RptLogisticRegressionClassification));
        registry.Add(new PureBuiltin("rptLogisticRegressionFit", Regress.RptLogisticRegressionFit));
        registry.Add(new PureBuiltin("rptLogisticRegressionModel", Regress.RptLogisticRegressionModel));
        registry.Add(new SafeBuiltin("rptLogisticRegressionModelSelection", Regress.RptLogisticRegressionModelSelection));
        registry.Add(new PureBuiltin("rptLogisticRegressionPrediction", Regress.RptLogisticRegressionPrediction));
        registry.Add(new PureBuiltin("rptLogit", Regress.RptLogit));
        registry.Add(new SafeBuiltin("rptLogRank", Survival.RptLogRank));
        registry.Add(new PureBuiltin("rptLogRankPreprocess", Survival.RptLogRankPreprocess));
        // Of the nonparametric entries, only rptMannWhitney and rptWilcoxon use Builtin. The other
        // Nonparametric entries use PureBuiltin or SafeBuiltin.
        registry.Add(new Builtin("rptMannWhitney", Nonparametric.RptMannWhitney));
        registry.Add(new SafeBuiltin("rptMantel", Meta.RptMantel));
        registry.Add(new SafeBuiltin("rptMetaCorrelation", Meta.RptMetaCorrelation));
        registry.Add(new SafeBuiltin("rptMetaIncidenceRateDifference", Meta.RptMetaIncidenceRateDifference));
        registry.Add(new SafeBuiltin("rptMetaIncidenceRateRatio", Meta.RptMetaIncidenceRateRatio));
        registry.Add(new SafeBuiltin("rptMetaSummary", Meta.RptMetaSummary));
        registry.Add(new SafeBuiltin("rptMiscDiagnostic", Analysis.RptMiscDiagnostic));
        registry.Add(new PureBuiltin("rptMiscFalseResult", Analysis.RptMiscFalseResult));
        registry.Add(new PureBuiltin("rptMiscLikely", Analysis.RptMiscLikely));
        registry.Add(new SafeBuiltin("rptMiscNumberNeededToTreat", Analysis.RptMiscNumberNeededToTreat));
        registry.Add(new PureBuiltin("rptMiscRelRisk", Analysis.RptMiscRelRisk));
        registry.Add(new SafeBuiltin("rptMiscRetroRisk", Analysis.RptMiscRetroRisk));
        registry.Add(new PureBuiltin("rptMultipleLinearRegression", Regress.RptMultipleLinearRegression));
        // The multiple linear regression group mixes wrappers. The ANOVA entry uses SafeBuiltin,
        // and the other six keys in the group use PureBuiltin.
        registry.Add(new SafeBuiltin("rptMultipleLinearRegressionAnova", Regress.RptMultipleLinearRegressionAnova));
        registry.Add(new PureBuiltin("rptMultipleLinearRegressionBestSubset", Regress.RptMultipleLinearRegressionBestSubset));
        registry.Add(new PureBuiltin("rptMultipleLinearRegressionParameterDetail", Regress.RptMultipleLinearRegressionParameterDetail));
        registry.Add(new PureBuiltin("rptMultipleLinearRegressionPrediction", Regress.RptMultipleLinearRegressionPrediction));
        registry.Add(new PureBuiltin("rptMultipleLinearRegressionResiduals", Regress.RptMultipleLinearRegressionResiduals));
        registry.Add(new PureBuiltin("rptNestMeans", Anova.RptNestMeans));
        registry.Add(new PureBuiltin("rptNewmanKeuls", Anova.RptNewmanKeuls));
        registry.Add(new SafeBuiltin("rptNpRegression", Nonparametric.RptNpRegression));
        registry.Add(new PureBuiltin("rptOneWay", Anova.RptOneWay));
        registry.Add(new SafeBuiltin("rptPetoMeta", Meta.RptPetoMeta));
        registry.Add(new SafeBuiltin("rptPoissonRegression", Regress.RptPoissonRegression));
        registry.Add(new PureBuiltin("rptPoissonConfidenceInterval", Parametric.RptPoissonConfidenceInterval));
        registry.Add(new PureBuiltin("rptPoissonRegressionFit", Regress.RptPoissonRegressionFit));
        registry.Add(new PureBuiltin("rptPoissonRegressionIrr", Regress.RptPoissonRegressionIrr));
        registry.Add(new PureBuiltin("rptPoissonRegressionModel", Regress.RptPoissonRegressionModel));
        registry.Add(new PureBuiltin("rptPoissonRegressionResiduals", Regress.RptPoissonRegressionResiduals));
        registry.Add(new PureBuiltin("rptPolynomialRegression", Regress.RptPolynomialRegression));
        registry.Add(new SafeBuiltin("rptPolynomialRegressionBackInterpolation", Regress.RptPolynomialRegressionBackInterpolation));
        registry.Add(new PureBuiltin("rptPolynomialRegressionConfidence", Regress.RptPolynomialRegressionConfidence));
        registry.Add(new PureBuiltin("rptPolynomialRegressionInterpolation", Regress.RptPolynomialRegressionInterpolation));
        registry.Add(new PureBuiltin("rptPolynomialRegressionPlot", Regress.RptPolynomialRegressionPlot));
        registry.Add(new PureBuiltin("rptPreferences", Describe.RptPreferences));
        registry.Add(new PureBuiltin("rptPrincipalComponentsRegressionCorrelation", Regress.RptPrincipalComponentsRegressionCorrelation));
        registry.Add(new PureBuiltin("rptPrincipalComponentsRegressionCovariance", Regress.RptPrincipalComponentsRegressionCovariance));
        registry.Add(new PureBuiltin("rptPrincipalComponentsRegressionCoefficients", Regress.RptPrincipalComponentsRegressionCoefficients));
        registry.Add(new PureBuiltin("rptPrincipalComponentsRegressionMatrix", Regress.RptPrincipalComponentsRegressionMatrix));
        registry.Add(new PureBuiltin("rptPrincipalComponentsRegressionScores", Regress.RptPrincipalComponentsRegressionScores));
        registry.Add(new PureBuiltin("rptProbit", Regress.RptProbit));
        registry.Add(new PureBuiltin("rptProbitInterpolateX", Regress.RptProbitInterpolateX));
        registry.Add(new PureBuiltin("rptProbitInterpolateY", Regress.RptProbitInterpolateY));
        registry.Add(new PureBuiltin("rptProbitMore", Regress.RptProbitMore));
        registry.Add(new SafeBuiltin("rptProportionMeta", Meta.RptProportionMeta));
        registry.Add(new PureBuiltin("rptPropPairs", Analysis.RptPropPairs));
        registry.Add(new PureBuiltin("rptPropSingle", Analysis.RptPropSingle));
        registry.Add(new PureBuiltin("rptPropUnPaired", Analysis.RptPropUnPaired));
        registry.Add(new PureBuiltin("rptQuantile", Nonparametric.RptQuantile));
        registry.Add(new PureBuiltin("rptRandomBlock", Formula.RptRandomBlock));
        registry.Add(new PureBuiltin("rptRandomPairs", Formula.RptRandomPairs));
        registry.Add(new PureBuiltin("rptRandomUnPaired", Formula.RptRandomUnPaired));
        registry.Add(new PureBuiltin("rptRandomXY", Formula.RptRandomXY));
        registry.Add(new PureBuiltin("rptRanv", Regress.RptRanv));
        // Two similarly named rate keys map to different classes. rptRateCompareTwo and
        // rptRateDirectStd come from Analysis, while rptRateDirect, rptRateSMR and rptStdrr come
        // from Rates.
        registry.Add(new Builtin("rptRateCompareTwo", Analysis.RptRateCompareTwo));
        registry.Add(new PureBuiltin("rptRateDirect", Rates.RptRateDirect));
        registry.Add(new PureBuiltin("rptRateDirectStd", Analysis.RptRateDirectStd));
        registry.Add(new PureBuiltin("rptRatePoissonCI", Exact.RptRatePoissonCI));
        // The key ends in "SMR" while the method ends in "Smr". As with rptChiGFSimulateExactP and
        // shtTransformZSD, only the key string's casing is stored in the entry.
        registry.Add(new PureBuiltin("rptRateSMR", Rates.RptRateSmr));
        registry.Add(new PureBuiltin("rptReferenceRange", Parametric.RptReferenceRange));
        registry.Add(new SafeBuiltin("rptRelativeRiskMeta", Meta.RptRelativeRiskMeta));
        registry.Add(new SafeBuiltin("rptRiskDifferenceMeta", Meta.RptRiskDifferenceMeta));
        // This key sits after rptRiskDifferenceMeta rather than among the N keys. Together with
        // rptTimeSeriesSummary and rptChildGrowth below, it shows that position reflects only
        // insertion order.
        registry.Add(new SafeBuiltin("rptNormality", Parametric.RptNormality));
        registry.Add(new PureBuiltin("rptSimpleLinearRegression", Regress.RptSimpleLinearRegression));
        registry.Add(new PureBuiltin("rptSizeCorrelation", Formula.RptSizeCorrelation));
        registry.Add(new PureBuiltin("rptSizeIndCase", Formula.RptSizeIndCase));
        registry.Add(new PureBuiltin("rptSizeIndProp", Formula.RptSizeIndProp));
        registry.Add(new PureBuiltin("rptSizeMatchCase", Formula.RptSizeMatchCase));
        registry.Add(new PureBuiltin("rptSizeMatchProp", Formula.RptSizeMatchProp));
        registry.Add(new PureBuiltin("rptSizePaired", Formula.RptSizePaired));
        registry.Add(new PureBuiltin("rptSizePopSurvey", Formula.RptSizePopSurvey));
        registry.Add(new PureBuiltin("rptSizeSurvival", Formula.RptSizeSurvival));
        registry.Add(new PureBuiltin("rptSizeUnPaired", Formula.RptSizeUnPaired));
        registry.Add(new PureBuiltin("rptSpearman", Nonparametric.RptSpearman));
        registry.Add(new PureBuiltin("rptSmirnov", Nonparametric.RptSmirnov));
        registry.Add(new PureBuiltin("rptScheffe", Anova.RptScheffe));
        registry.Add(new PureBuiltin("rptSqRank", Nonparametric.RptSqRank));
        // The key is placed between rptSqRank and rptStdrr, out of alphabetical position, and it
        // uses Builtin where its neighbours use PureBuiltin.
        registry.Add(new Builtin("rptTimeSeriesSummary", Describe.RptTimeSeriesSummary));
        registry.Add(new PureBuiltin("rptStdrr", Rates.RptStdrr));
        registry.Add(new PureBuiltin("rptTPaired", Parametric.RptTPaired));
        registry.Add(new PureBuiltin("rptTSingle", Parametric.RptTSingle));
        registry.Add(new PureBuiltin("rptTSingleSummary", Parametric.RptTSingleSummary));
        registry.Add(new PureBuiltin("rptTUnpaired", Parametric.RptTUnpaired));
        registry.Add(new PureBuiltin("rptTUnpairedSummary", Parametric.RptTUnpairedSummary));
        registry.Add(new PureBuiltin("rptTukey", Anova.RptTukey));
        registry.Add(new PureBuiltin("rptTwoMulti", Anova.RptTwoMulti));
        registry.Add(new PureBuiltin("rptTwoNest", Anova.RptTwoNest));
        registry.Add(new PureBuiltin("rptTwoWay", Anova.RptTwoWay));
        registry.Add(new PureBuiltin("rptUnivariateSummary", Describe.RptUnivariateSummary));
        registry.Add(new PureBuiltin("rptUniversalAgreement", Agreement.RptUniversalAgreement));
        registry.Add(new SafeBuiltin("rptUniversalAgreementSimulateExactP", Agreement.RptUniversalAgreementSimulateExactP));
        registry.Add(new PureBuiltin("rptUniversalRCompare", Agreement.RptUniversalRCompare));
        registry.Add(new PureBuiltin("rptWeightedUnivariateSummary", Describe.RptWeightedUnivariateSummary));
        registry.Add(new PureBuiltin("rptWeiLachin", Survival.RptWeiLachin));
        registry.Add(new Builtin("rptWilcoxon", Nonparametric.RptWilcoxon));
        registry.Add(new PureBuiltin("rptXxi", Regress.RptXxi));
        // Although the key carries the rpt prefix, it maps to a Sheet method. It sits after rptXxi
        // and before the rptZ entries.
        registry.Add(new Builtin("rptChildGrowth", Sheet.RptChildGrowth));
        registry.Add(new PureBuiltin("rptZSingle", Parametric.RptZSingle));
        registry.Add(new PureBuiltin("rptZUnpaired", Parametric.RptZUnpaired));
        // Both Options entries use Builtin and are registered under their own set and show names.
        // Neither key shares a prefix with the rpt or sht groups.
        registry.Add(new Builtin("setAnalysisOptions", Options.SetAnalysisOptions));
        registry.Add(new Builtin("showGraphicsOptions", Options.ShowGraphicsOptions));
        registry.Add(new PureBuiltin("shtClearMissing", Sheet.ShtClearMissing));
        registry.Add(new PureBuiltin("shtCombine", Sheet.ShtCombine));
        registry.Add(new PureBuiltin("shtContract", Sheet.ShtContract));
        registry.Add(new PureBuiltin("shtConvertUnits", Sheet.ShtConvertUnits));
        registry.Add(new PureBuiltin("shtDates", Sheet.ShtDates));
        registry.Add(new PureBuiltin("shtDetabulate", Tables.ShtDetabulate));
        registry.Add(new Builtin("shtDummyVariables", Sheet.ShtDummyVariables));
        registry.Add(new PureBuiltin("shtExpand", Sheet.ShtExpand));
        registry.Add(new PureBuiltin("shtFillSeries", Sheet.ShtFillSeries));
        registry.Add(new PureBuiltin("shtFindAndReplaceAdvanced", Sheet.ShtFindAndReplaceAdvanced));
        registry.Add(new Builtin("shtGroupCategorise", Sheet.ShtGroupCategorise));
        registry.Add(new Builtin("shtGroupExtract", Sheet.ShtGroupExtract));
        registry.Add(new PureBuiltin("shtGroupSplit", Sheet.ShtGroupSplit));
        registry.Add(new PureBuiltin("shtLadderPowers", Sheet.ShtLadderPowers));
        registry.Add(new PureBuiltin("shtNormal", Sheet.ShtNormal));
        registry.Add(new SafeBuiltin("shtPairDifferences", Sheet.ShtPairDifferences));
        registry.Add(new SafeBuiltin("shtPairMeans", Sheet.ShtPairMeans));
        registry.Add(new SafeBuiltin("shtPairSlopes", Sheet.ShtPairSlopes));
        registry.Add(new PureBuiltin("shtRank", Sheet.ShtRank));
        registry.Add(new PureBuiltin("shtRotate", Sheet.ShtRotate));
        // All seventeen shtRnd entries map to Sheet methods and all use PureBuiltin. A new random
        // generator placed here follows that pattern only if it is given the same wrapper.
        registry.Add(new PureBuiltin("shtRndBeta", Sheet.ShtRndBeta));
        registry.Add(new PureBuiltin("shtRndBinomial", Sheet.ShtRndBinomial));
        registry.Add(new PureBuiltin("shtRndCauchy", Sheet.ShtRndCauchy));
        registry.Add(new PureBuiltin("shtRndChiSquare", Sheet.ShtRndChiSquare));
        registry.Add(new PureBuiltin("shtRndExponential", Sheet.ShtRndExponential));
        registry.Add(new PureBuiltin("shtRndF", Sheet.ShtRndF));
        registry.Add(new PureBuiltin("shtRndGamma", Sheet.ShtRndGamma));
        registry.Add(new PureBuiltin("shtRndGeometric", Sheet.ShtRndGeometric));
        registry.Add(new PureBuiltin("shtRndLogit", Sheet.ShtRndLogit));
        registry.Add(new PureBuiltin("shtRndLogNormal", Sheet.ShtRndLogNormal));
        registry.Add(new PureBuiltin("shtRndNegativeBinomial", Sheet.ShtRndNegativeBinomial));
        registry.Add(new PureBuiltin("shtRndNormal", Sheet.ShtRndNormal));
        registry.Add(new PureBuiltin("shtRndPoisson", Sheet.ShtRndPoisson));
        registry.Add(new PureBuiltin("shtRndT", Sheet.ShtRndT));
        registry.Add(new PureBuiltin("shtRndUniform01", Sheet.ShtRndUniform01));
        registry.Add(new PureBuiltin("shtRndUniformAB", Sheet.ShtRndUniformAB));
        registry.Add(new PureBuiltin("shtRndWeibull", Sheet.ShtRndWeibull));
        // Same class, different wrappers: shtSort uses PureBuiltin, while shtSortInPlace on the
        // next line uses Builtin. The wrapper is chosen per entry rather than per class.
        registry.Add(new PureBuiltin("shtSort", Sheet.ShtSort));
        registry.Add(new Builtin("shtSortInPlace", Sheet.ShtSortInPlace));
        registry.Add(new PureBuiltin("shtStandardize", Sheet.ShtStandardize));
        registry.Add(new PureBuiltin("shtTabulate", Tables.ShtTabulate));
        // shtToggleFilters joins convertUnits, shtDummyVariables, shtGroupCategorise,
        // shtGroupExtract, shtSortInPlace and rptChildGrowth as the Sheet entries that use
        // Builtin.
        registry.Add(new Builtin("shtToggleFilters", Sheet.ShtToggleFilters));
        registry.Add(new PureBuiltin("shtTransformAngular", Sheet.ShtTransformAngular));
        registry.Add(new PureBuiltin("shtTransformCumulate", Sheet.ShtTransformCumulate));
        registry.Add(new PureBuiltin("shtTransformECDF", Sheet.ShtTransformECDF));
        registry.Add(new PureBuiltin("shtTransformLog", Sheet.ShtTransformLog));
        registry.Add(new PureBuiltin("shtTransformLog10", Sheet.ShtTransformLog10));
        registry.Add(new PureBuiltin("shtTransformLogit", Sheet.ShtTransformLogit));
        registry.Add(new PureBuiltin("shtTransformProbit", Sheet.ShtTransformProbit));
        registry.Add(new PureBuiltin("shtTransformZSD", Sheet.ShtTransformZsd));
        // This key maps to a Sheet method but has no sht prefix. Entries with other prefixes, such
        // as convertUnits, also map to Sheet, so a key's prefix and its class are independent.
        registry.Add(new PureBuiltin("valuesToFrequencies", Sheet.ValuesToFrequencies));
        // The list itself is returned, not a read-only view, so a caller's Add or Remove changes
        // this instance. The next call still starts from a fresh list with the same entries in the
        // same order.
        return registry;
    }
}

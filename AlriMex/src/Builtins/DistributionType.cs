namespace AlriMex.Builtins;

/// <summary>
/// Enumerates the type of AlriMex distribution. 
/// </summary>
public enum DistributionType
{
    /// <summary>
    /// None.
    /// </summary>
    None,
    /// <summary>
    /// Z.
    /// </summary>
    Z,
    /// <summary>
    /// T.
    /// </summary>
    T,

    /// <summary>
    /// F.
    /// </summary>
    F,

    /// <summary>
    /// ChiSq.
    /// </summary>
    ChiSq,

    /// <summary>
    /// Q.
    /// </summary>
    Q,

    /// <summary>
    /// Binomial.
    /// </summary>
    Binomial,

    /// <summary>
    /// Poisson.
    /// </summary>
    Poisson,

    /// <summary>
    /// Kendall's Tau.
    /// </summary>
    Kendall,

    /// <summary>
    /// Spearman's Rho.
    /// </summary>
    Rho,

    /// <summary>
    /// NonCentralT.
    /// </summary>
    NonCentralT
}

/*
 * Sets how long a parameter value lives. The two session choices match ISession's per-operation
 * bags and its shared bag.
 */
namespace AlriMex.Templates;

public enum ParameterLifetime {
  Operation,
  SessionForThisOperation,
  SessionForAllOperations
  }

/*
 * Formatting contract with three methods, each turning a double into a string.
 */
namespace AlriMex.Templates;

public interface IFormatting {
	string RoundU(double amount);
	string pval(double p);
	string pval_half(double p);
}

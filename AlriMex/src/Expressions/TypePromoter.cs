/*
 * Allows a type conversion only between identical types or from Integer to Double.
 */
namespace AlriMex.Expressions {
	public static class TypePromoter {
		public static bool CanBePromotedFromTo(DataType from, DataType to) {
			if (from == to) {
				return true;
			}
			if (from == Expressions.DataType.Integer && to == Expressions.DataType.Double) {
				return true;
			}
			return false;
		}
	}
}

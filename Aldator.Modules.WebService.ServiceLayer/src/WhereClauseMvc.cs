/*
 * Models a filter sent as data-contract JSON: a statement lists predicates, each holding clauses
 * of property, comparison operator and value. GetWherePropertyTypes must run first, filling each
 * clause's Type from a schema that maps property name to type name.
 * EnsureTypeCorrectnessForWhereClauseValues then checks values against that Type, rewrites boolean
 * values in place and returns the error messages. Without the first call, the Type the client sent
 * decides the checks.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer
{
    [DataContract]
    public class WhereClause
    {
        [DataMember(Name = "property")]
        [Required]
        public string Property { get; set; }

        [DataMember(Name = "comparisonOperator")]
        [Required]
        public string ComparisonOperator { get; set; }

        /// <summary>
        /// Empty text passes this check but is still validated later, e.g. an empty value on a
        /// number property fails int.TryParse and is reported.
        /// </summary>
        [DataMember(Name = "value")]
        [Required(AllowEmptyStrings = true)]
        public string Value { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "booleanOperator")]
        public WhereOperator BooleanOperator { get; set; }
    }

    [DataContract]
    public class WherePredicate
    {
        [DataMember(Name = "clause")]
        [Required]
        public List<WhereClause> Clause { get; set; }

        [DataMember(Name = "booleanOperator")]
        public WhereOperator BooleanOperator { get; set; }
    }

    public class WhereStatement: List<WherePredicate>
    {
    }

    public static class WhereExtensions
    {
        public static void GetWherePropertyTypes(this WhereStatement where, IDictionary<string, string> moduleSchema)
        {
            foreach (var pred in where)
            {
                foreach (var clause in pred.Clause)
                {
                    // The dictionary indexer throws KeyNotFoundException for a property missing
                    // from the schema, leaving earlier clauses already typed.
                    clause.Type = moduleSchema[clause.Property];
                }
            }
        }

        /// <summary>
        /// Collects one message per bad value instead of stopping at the first; clauses whose Type
        /// is neither "number" nor "boolean" are skipped.
        /// </summary>
        public static List<string> EnsureTypeCorrectnessForWhereClauseValues(this WhereStatement whereStatement, IDictionary<string, string> moduleSchema)
        {
            var typeErrors = new List<string>();

            foreach (var pred in whereStatement)
            {
                foreach (var clause in pred.Clause)
                {
                    switch (clause.Type)
                    {
                        case "number":
                            // Only Int32 text counts: "42" and "-7" pass, while "1.5" or
                            // "3000000000" (beyond Int32 range) are reported.
                            if (!int.TryParse(clause.Value, out _))
                            {
                                typeErrors.Add($"The Where Clause contains a non-number value '{clause.Value}' for property {clause.Property}.");
                            }
                            break;
                        case "boolean":
                            //
                            // NB: TryParse(string, bool) is case-insensitive. Aldator.Linq performs an exact string match on 'True' and 'False'.
                            // Ensure that we preserve a correct boolean value internally to prevent boolean queries from silently failing.
                            //
                            if (bool.TryParse(clause.Value, out _))
                            {
                                // bool.TryParse accepts any casing, so "TRUE" is stored back as
                                // "true".
                                clause.Value = clause.Value.ToLower();
                            }
                            else if (clause.Value.Equals("0"))
                            {
                                // Exact matches only: "0" becomes "false" and "1" becomes "true",
                                // while "01" or "yes" fall through to the error.
                                clause.Value = "false";
                            }
                            else if (clause.Value.Equals("1"))
                            {
                                clause.Value = "true";
                            }
                            else
                            {
                                typeErrors.Add($"The Where Clause contains a non-boolean value '{clause.Value}' for property {clause.Property}.");
                            }
                            break;
                    }
                }
            }

            // Boolean rewrites stay applied even when errors are returned.
            return typeErrors;
        }
    }
}

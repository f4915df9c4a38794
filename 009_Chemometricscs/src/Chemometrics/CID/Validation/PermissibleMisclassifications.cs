/*
 * Holds pairs of a classification id and a substance id that count as permissible
 * misclassifications during validation. They are kept in a private dictionary under keys of the
 * form "ClassificationId:SubstanceId", and each value holds the source line or a note. Read parses
 * the text format straight into keys. ReadCompat reads the older format, gathers pairs of
 * substance ids and hands them to ConvertLegacy, which resolves them through the substance
 * structure and the model into classification-to-substance keys. Problems found while reading go
 * into the Criticals and Redundancies sets. Write emits the keys back as text, and the
 * IsPermissibleMisclassification overloads answer lookups by exact key.
 */
using Obrinex.Chemometrics.CID.ModelStructure;
using Obrinex.Chemometrics.CID.SubstanceStructure;
using Structure = Obrinex.Chemometrics.CID.SubstanceStructure.Structure;
using Obrinex.Unix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace Obrinex.Chemometrics.CID.Validation
{
    /// <summary>
    /// Permissible misclassification rules are applied during the validation of CID models.
    /// This class provides these rules and the necessary functions the load and store them.
    /// </summary>
    [DataContract(
        Name = "PermissibleMisclassifications",
        Namespace = "http://www.obrinex.com/validation")]
    public class PermissibleMisclassifications : IExtensibleDataObject
    {
        /// <summary>
        /// Extension data keeps elements unknown to this contract, so a deserialize-then-serialize
        /// round trip does not drop them; it is reached only through the ExtensionData property.
        /// </summary>
        [NonSerialized]
        private ExtensionDataObject _ExtensionData;

        /// <summary>
        /// An input file is checked for comments (#) and then splitted where substance ids are
        /// converted to substance reference ids which are mapped to substance class ids. The actual
        /// content is: SubstanceClassId:SubstanceId
        /// </summary>
        public static PermissibleMisclassifications ReadCompat(string file_path, Structure sstructure, Model model)
        {
            // The instance is created before parsing so that Criticals can collect bad lines as
            // they are met; its Definitions are replaced wholesale once conversion finishes.
            var read_instance = new PermissibleMisclassifications();
            // Temporary map from a colon-joined pair of raw ids to "[line] original text", used to
            // detect duplicates before conversion.
            var definitions = new Dictionary<string, string>();

            using (StreamReader sr = new StreamReader(file_path, Encoding.UTF8))
            {
                Int32 line_cnt = 0;
                String line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Counting starts at 1 and includes blank and comment lines, so the numbers in
                    // messages match the file's own line numbers.
                    line_cnt++;

                    var source_line = line.Trim(' ', '\t', '\r');
                    // Lines that are empty after trimming, or that start with '#', are skipped
                    // whole.
                    if (string.IsNullOrEmpty(source_line) || source_line.StartsWith("#", StringComparison.InvariantCulture))
                    {
                        continue;
                    }

                    // Anything after the first '#' is an inline comment and is dropped; for
                    // example "A1: B2, B3 # note" becomes "A1: B2, B3".
                    var definition_line = source_line.Split('#')[0].Trim(' ', '\t', '\r');

                    String[] classSplit = definition_line.Split(':');
                    var classificationId = classSplit[0].Trim(' ', '\t', '\r');
                    // A line needs exactly one colon; "A1" or "A1:B2:B3" is recorded as critical
                    // with its line number and then skipped.
                    if (classSplit.Length != 2)
                    {
                        read_instance.Criticals.Add("[" + line_cnt + "] " + line);
                        continue;
                    }

                    // The right side is a comma-separated list, so "A1: B2, B3" yields the pairs
                    // A1/B2 and A1/B3, and each pair is checked on its own.
                    foreach (var registered_substance_id in classSplit[1].Trim().Split(','))
                    {
                        var substanceId = registered_substance_id.Trim(' ', '\t', '\r');
                        // An id paired with itself counts as critical here, whereas Read files the
                        // same case under Redundancies.
                        if (classificationId == substanceId)
                        {
                            read_instance.Criticals.Add(Catalog.GetString("Invalid (self-referencing) Permissible Misclassification definition:") + " [" + line_cnt + "] " + line);
                            continue;
                        }

                        // The pair is stored under one colon-joined key; ConvertLegacy treats both
                        // parts alike, so which side each id lands on only affects which entries
                        // are seen as duplicates.
                        var def_start = String.Compare(substanceId, classificationId, StringComparison.InvariantCulture) > 1
                            ? $"{classificationId}:{substanceId}"
                            : $"{substanceId}:{classificationId}";

                        // A repeated pair is reported as critical, with a pointer to the line that
                        // defined it first; the first occurrence is kept.
                        if (definitions.TryGetValue(def_start, out var def_val))
                        {
                            read_instance.Criticals.Add("[" + line_cnt + "] " + line + " -> " + Catalog.GetString("corresponds to ") + def_val);
                        }
                        else
                        {
                            definitions.Add(def_start, "[" + line_cnt + "] " + line);
                        }
                    }
                }                
            }

            // Conversion needs both the structure and the model and throws ArgumentNullException
            // without them; because it is an instance call, its redundancy findings land on
            // read_instance.
            read_instance.Definitions = read_instance.ConvertLegacy(definitions, sstructure, model);

            return read_instance;
        }

        [Obsolete]
        private Dictionary<string, string> ConvertLegacy(Dictionary<String, String> legacy_definitions, Structure substance_structure, Model model, bool redundancy_checks = true)
        {
            // Both arguments are required before any lookup is made.
            if (substance_structure == null) { throw new ArgumentNullException(Catalog.GetString("Cannot init Permissible Misclassifications relations without Substance Structure.")); }
            if (model == null) { throw new ArgumentNullException(Catalog.GetString("Cannot init Permissible Misclassifications without a Model definition.")); }

            var definitions = new Dictionary<String, String>();

            foreach (var legacy_definition in legacy_definitions.Keys)
            {
                // Each key holds two ids; both are resolved to samples, and the Id of each
                // sample's Parent is used as the substance id.
                var legacy_spec = legacy_definition.Split(':');

                var use_substance = substance_structure.GetSample(legacy_spec[0]);
                var use_substance_id = use_substance.Parent.Id;
                var use_misclassification = substance_structure.GetSample(legacy_spec[1]);
                var use_misclassification_id = use_misclassification.Parent.Id;

                // Two ids that resolve to the same parent substance are a self reference, even
                // when the raw ids differ; they are only reported.
                if (use_substance_id == use_misclassification_id)
                {
                    Redundancies.Add(legacy_definitions[legacy_definition] + " → " +
                        Catalog.GetString("is a self-reference definition"));
                    continue;
                }

                // If the first substance belongs to the model, the pair becomes
                // "<classification>:<other substance>", where the classification is the Parent of
                // the model's substance entry; for example legacy "S1:S2", with S1 in class C1,
                // gives "C1:S2".
                if (model.ContainsSubstance(use_substance_id))
                {
                    var normalized_spec = model.GetSubstance(use_substance_id).Parent.Id + ":" + use_misclassification_id;
                    // The stored value is a '#' comment naming the classification and the other
                    // substance's primary name, followed by the original "[line] text", so Write
                    // can emit it after the key.
                    var normalized_comment = String.Format("# [Classification '{0}' → Substance '{1}'] converted from: ",
                        model.GetSubstance(use_substance_id).Parent.Name,
                        substance_structure.GetSubstance(use_misclassification_id).GetPrimaryName());

                    // Different legacy pairs can map to the same normalized key; later ones are
                    // reported as redundant and the first is kept.
                    if (definitions.ContainsKey(normalized_spec))
                    {
                        Redundancies.Add(legacy_definitions[legacy_definition] + " → " +
                            Catalog.GetString("corresponds to") + " " + definitions[normalized_spec]);
                    }
                    else
                    {
                        definitions.Add(normalized_spec, normalized_comment + legacy_definitions[legacy_definition]);
                    }
                }

                // The reverse direction is checked independently. When both substances are in the
                // model, one legacy pair yields two keys, such as "C1:S2" and "C2:S1"; when
                // neither is in the model, it yields nothing.
                if (model.ContainsSubstance(use_misclassification_id))
                {
                    var normalized_spec = model.GetSubstance(use_misclassification_id).Parent.Id + ":" + use_substance_id;
                    var normalized_comment = String.Format("# [Classification '{0}' → Substance '{1}'] converted from: ",
                        model.GetSubstance(use_misclassification_id).Parent.Name,
                        substance_structure.GetSubstance(use_substance_id).GetPrimaryName());

                    if (definitions.ContainsKey(normalized_spec))
                    {
                        Redundancies.Add(legacy_definitions[legacy_definition] + " → " +
                            Catalog.GetString("corresponds to") + " " + definitions[normalized_spec]);
                    }
                    else
                    {
                        definitions.Add(normalized_spec, normalized_comment + legacy_definitions[legacy_definition]);
                    }
                }
            }

            // Every result key begins with a classification id, which is the form
            // IsPermissibleMisclassification looks up.
            return definitions;
        }

        /// <summary>
        /// Lines that could not be used, each prefixed with its line number; this is not a data
        /// member, so it is not persisted.
        /// </summary>
        public HashSet<String> Criticals { get; set; }

        /// <summary>
        /// Duplicate or self-referencing definitions found while reading; these are not persisted
        /// either.
        /// </summary>
        public HashSet<String> Redundancies { get; set; }

        /// <summary>
        /// The only serialized member: the key is "ClassificationId:SubstanceId" and the value is a
        /// note or source line, which Write uses as comment text.
        /// </summary>
        [DataMember(Order = 0)]
        private Dictionary<String, String> Definitions { get; set; }

        public PermissibleMisclassifications()
        {
            Definitions = new Dictionary<string, string>();
            Redundancies = new HashSet<string>();
            Criticals = new HashSet<string>();
        }

        /// <summary>
        /// DataContractSerializer does not run constructors, so without this hook the two
        /// unserialized sets would be null after deserializing, and Concat or later Add calls on
        /// them would fail.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            Redundancies = new HashSet<string>();
            Criticals = new HashSet<string>();
        }

        public static PermissibleMisclassifications Read(string file_path)
        {
            // The current format takes the left side as a classification id directly, with no
            // resolution; "C1: S2, S3" adds the keys "C1:S2" and "C1:S3".
            var read_instance = new PermissibleMisclassifications();

            using (StreamReader sr = new StreamReader(file_path, Encoding.UTF8))
            {
                Int32 line_cnt = 0;
                String line;
                while ((line = sr.ReadLine()) != null)
                {
                    line_cnt++;

                    var source_line = line.Trim(' ', '\t', '\r');
                    if (string.IsNullOrEmpty(source_line) || source_line.StartsWith("#", StringComparison.InvariantCulture))
                    {
                        continue;
                    }

                    var definition_line = source_line.Split('#')[0].Trim(' ', '\t', '\r');

                    String[] classSplit = definition_line.Split(':');
                    var classificationId = classSplit[0].Trim(' ', '\t', '\r');
                    if (classSplit.Length != 2)
                    {
                        // Format errors go to Criticals here, while self references and duplicates
                        // below go to Redundancies.
                        read_instance.Criticals.Add("[" + line_cnt + "] " + line);
                        continue;
                    }

                    foreach (var registered_substance_id in classSplit[1].Trim().Split(','))
                    {
                        var substanceId = registered_substance_id.Trim(' ', '\t', '\r');
                        if (classificationId == substanceId)
                        {
                            read_instance.Redundancies.Add(Catalog.GetString("Invalid (self-referencing) Permissible Misclassification definition:") + " [" + line_cnt + "] " + line);
                            continue;
                        }

                        // The key keeps the order as written: classification first, substance
                        // second.
                        var def_start = $"{classificationId}:{substanceId}";

                        // The first definition of a key wins, and later ones are reported against
                        // it.
                        if (read_instance.Definitions.ContainsKey(def_start))
                        {
                            read_instance.Redundancies.Add("[" + line_cnt + "] " + line + " -> " + Catalog.GetString("corresponds to ") + read_instance.Definitions[def_start]);
                        }
                        else
                        {
                            read_instance.Definitions.Add(def_start, "[" + line_cnt + "] " + line);
                        }
                    }
                }
            }

            return read_instance;
        }

        public static void Write(PermissibleMisclassifications pm, string file_path)
        {
            // This is checked before the file is created, so a missing dictionary leaves any
            // existing file untouched.
            if (pm.Definitions == null)
            {
                throw new ArgumentNullException(nameof(pm.Definitions));
            }

            using (TextWriter tw = File.CreateText(file_path))
            {
                // The header starts with '#', so Read skips it when the file is read back.
                tw.WriteLine("# ClassificationId:SubstanceId");

                foreach (string line in pm.Definitions.Keys)
                {
                    // Only values containing '#' contribute comment text: the key is followed by
                    // two spaces and everything after the value's first '#'. A converted value "#
                    // [Classification 'X' → Substance 'Y'] converted from: [4] S1:S2" yields
                    // "C1:S2  # [Classification 'X' ...", while a value like "[4] C1:S2" leaves
                    // the key alone on its line.
                    if (pm.Definitions[line].Contains("#"))
                    {
                        tw.WriteLine(line + "  #" + String.Join("#", pm.Definitions[line].Split('#').Skip(1)));
                    }
                    else
                    {
                        tw.WriteLine(line);
                    }
                }
            }
        }

        /// <summary>
        /// Checks, if a Permissible Misclassification (A : B) exists for a given pair of IDs A and B.
        /// Each test sample is checked to see if a permissible misclassification relation with the model segment exists.
        /// </summary>
        /// <returns>returns true when the model ID and the test sample ID are PM related.</returns>
        public bool IsPermissibleMisclassification(string match_id, string file_id, Structure substance_structure, Model model)
        {
            // Both ids are mapped first, the match id through the model and the file id through
            // the substance structure, so the lookup uses the same classification:substance form
            // the keys have.
            var classification_id = model.GetClassificationId(match_id);
            var substance_id = substance_structure.GetSubstanceId(file_id);

            return IsPermissibleMisclassification(classification_id, substance_id);
        }

        public bool IsPermissibleMisclassification(String classification_id, String substance_id)
        {
            if (Definitions == null) throw new ArgumentNullException(nameof(Definitions));
            // The lookup is exact and directional: key "C1:S2" matches classification C1 with
            // substance S2 only, not the reverse pairing.
            return Definitions.ContainsKey(classification_id + ":" + substance_id);
        }

        public Boolean IsEmpty => Definitions.Count == 0;

        /// <summary>
        /// Merges another instance into this one: messages are unioned, and on a shared key this
        /// instance's comment is kept.
        /// </summary>
        public void Concat(PermissibleMisclassifications pm)
        {
            foreach (var critical in pm.Criticals) { Criticals.Add(critical); }
            foreach (var redundancy in pm.Redundancies) { Redundancies.Add(redundancy); }
            foreach (var definition in pm.Definitions.Keys)
            {
                if (!Definitions.ContainsKey(definition))
                {
                    Definitions.Add(definition, pm.Definitions[definition]);
                }
            }
        }

        /// <summary>
        /// A duplicate key is ignored silently, keeping the first comment.
        /// </summary>
        public void Add(String definition, String comment)
        {
            if (Definitions.ContainsKey(definition))
                return;

            Definitions.Add(definition, comment);
        }

        /// <summary>
        /// Required by IExtensibleDataObject; the serializer stores and reads unknown data through
        /// this property.
        /// </summary>
        public virtual ExtensionDataObject ExtensionData
        {
            get
            {
                return _ExtensionData;
            }
            set
            {
                _ExtensionData = value;
            }
        }
    }
}

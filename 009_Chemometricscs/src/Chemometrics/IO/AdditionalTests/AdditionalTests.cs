/*
 * Groups every substance that is flagged with an additional test into a three-level tree:
 * classification groups keyed by substance class, classifications keyed by the model
 * classification that owns the substance, and substance entries carrying the test text. A
 * constructor either takes both structures directly or loads them from files and waits for both
 * loads. Init checks the structures and then builds the tree once through AssignAdditionalTests,
 * so ClassificationGroups is complete as soon as construction returns. The helper classes link
 * children to parents through Parent properties, which are set when a child is added.
 */
using Obrinex.Chemometrics.CID.ModelStructure;
using Obrinex.Chemometrics.CID.SubstanceStructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Obrinex.Chemometrics.IO.AdditionalTests
{
    public class AdditionalTests
    {
        public AdditionalTests(Obrinex.Chemometrics.CID.ModelStructure.Structure model_structure, Obrinex.Chemometrics.CID.SubstanceStructure.Structure substance_structure)
        {
            Init(model_structure, substance_structure);
        }

        public AdditionalTests(String model_structure_filename, String substance_structure_filename)
        {
            // Both reads start before either wait, so the two files load at the same time; a
            // failed read surfaces from Wait as an AggregateException.
            Task<Obrinex.Chemometrics.CID.ModelStructure.Structure> ms_task = Obrinex.Chemometrics.CID.ModelStructure.Structure.ReadAsync(model_structure_filename);
            Task<Obrinex.Chemometrics.CID.SubstanceStructure.Structure> ss_task = Obrinex.Chemometrics.CID.SubstanceStructure.Structure.ReadAsync(substance_structure_filename);

            ms_task.Wait();
            ss_task.Wait();

            Init(ms_task.Result, ss_task.Result);
        }

        /// <summary>
        /// Both structures must be set before AssignAdditionalTests runs, because it reads them
        /// through the properties.
        /// </summary>
        private void Init(Obrinex.Chemometrics.CID.ModelStructure.Structure model_structure, Obrinex.Chemometrics.CID.SubstanceStructure.Structure substance_structure)
        {
            if (model_structure == null)
            {
                throw new NullReferenceException("Modelstructure may not be null");
            }

            if (substance_structure == null)
            {
                throw new NullReferenceException("Substancestructure my not be null");
            }


            this.ModelStructure = model_structure;
            Substancestructure = substance_structure;

            AssignAdditionalTests();
        }

        private void AssignAdditionalTests()
        {
            // Substances without an additional test are skipped here, which also keeps the
            // SubstanceInfo constructor from throwing for them.
            foreach (var substance in ( from x in Substancestructure.Substances
                                       where x.HasAdditionalTest
                                       select x))
            {
                // Deferred query: Count() and First() below each run it again over ModelClasses.
                var model_classes = from x in ModelStructure.ModelClasses
                                    where x.VisibleSubstanceIds.Contains(substance.Id)
                                    select x;

                // Zero matches or several matches both stop the whole build, because the owning
                // classification could not be picked unambiguously.
                if (model_classes.Count() != 1)
                {
                    throw new Exception("An additional must be related to exactly one model class.");
                }

                // The substance is resolved in the primary model of the single matching class, and
                // its Parent supplies the classification used for grouping.
                Obrinex.Chemometrics.CID.ModelStructure.Substance model_substance = model_classes.First().PrimaryModel.GetSubstance(substance.Id);

                ClassificationGroup classification_group = null;
                // Groups are created on first sight of a substance class id, so substances with
                // the same class share one group in encounter order.
                if (!ClassificationGroups.Any(x => x.ClassificationGroupId == substance.SubstanceClassId))
                {
                    classification_group = new ClassificationGroup(substance.SubstanceClassId, substance.SubstanceClassName);
                    _classification_groups.Add(classification_group);
                }
                else
                {
                    classification_group = _classification_groups.First(x => x.ClassificationGroupId == substance.SubstanceClassId);
                }

                Classification model_classification = model_substance.Parent;


                ClassificationInfo classification_info = null;
                // Same pattern one level down: the classification is matched by id within this
                // group only, so one classification id can appear in different groups.
                if (!classification_group.Classifications.Any(x => x.ClassificationId == model_classification.Id))
                {
                    classification_info = new ClassificationInfo(model_classification.Id, model_classification.Name);
                    classification_group.AddClassification(classification_info);
                }
                else
                {
                    classification_info = classification_group.Classifications.First(x => x.ClassificationId == model_classification.Id);
                }

                // A new entry per substance; because SubstanceInfo does not override Equals, the
                // hash set compares references, so the duplicate check only catches the very same
                // instance.
                SubstanceInfo substance_info = new SubstanceInfo(substance);

                classification_info.AddSubstance(substance_info);
            }
        }

        /// <summary>
        /// Accepts exactly five uppercase hexadecimal characters, for example "0A1F3" gives
        /// "&lt;&lt;0A1F3&gt;&gt;", while "0a1f3" or "0A1F" throws; a null id makes IsMatch throw
        /// ArgumentNullException.
        /// </summary>
        public static String GetSubstanceIdAnchor(String id)
        {
            

            Regex regex = new Regex(@"^[0-9A-F]{5}$");

            if (!regex.IsMatch(id))
            {
                throw new Exception("The given id is not a substance id");
            }

            return "<<" + id + ">>";
        }

        /// <summary>
        /// Forwards with release set to false.
        /// </summary>
        public void CreatePdf(String filename)
        {
            CreatePdf(filename, false);
        }

        /// <summary>
        /// Forwards with keep_temp_files set to false.
        /// </summary>
        public void CreatePdf(String filename, Boolean release)
        {
            CreatePdf(filename, release, false);

        }

        public void CreatePdf(String filename, Boolean release, Boolean keep_temp_files)
        {
        }

        public Obrinex.Chemometrics.CID.ModelStructure.Structure ModelStructure { get; private set; }
        public Obrinex.Chemometrics.CID.SubstanceStructure.Structure Substancestructure { get; private set; }

        List<ClassificationGroup> _classification_groups = new List<ClassificationGroup>();
        /// <summary>
        /// Read-only view for callers; AssignAdditionalTests adds through the backing list.
        /// </summary>
        internal IEnumerable<ClassificationGroup> ClassificationGroups
        {
            get
            {
                return _classification_groups.AsEnumerable<ClassificationGroup>();
            }
        }
    }

    class ClassificationGroup
    {
        public String ClassificationGroupId { get; private set; }
        public String ClassificationGroupName { get; private set; }

        public HashSet<ClassificationInfo> _classfification_infos = new HashSet<ClassificationInfo>();

        public ClassificationGroup(String classification_group_id, String classification_group_name)
        {
            ClassificationGroupId = classification_group_id;
            ClassificationGroupName = classification_group_name;
        }

        public void AddClassification(ClassificationInfo classification)
        {
            // Parent is set before the duplicate check, so a classification that is rejected still
            // points at this group.
            classification.Parent = this;
            // HashSet.Add returns false when the set already holds the same instance, which turns
            // into the exception below.
            if (!_classfification_infos.Add(classification))
            {
                throw new Exception(String.Format("The classification {0} is already in the hashset.", classification.ClassificationName));
            }
        }

        public IEnumerable<ClassificationInfo> Classifications
        {
            get
            {
                return _classfification_infos.AsEnumerable<ClassificationInfo>();
            }
        }

    }

    /// <summary>
    /// Also named ClassificationInfo, but it is a separate class in this namespace that holds only
    /// an id, a name and the substances added by AssignAdditionalTests.
    /// </summary>
    class ClassificationInfo
    {
        public ClassificationInfo(String classification_id, String classification_name)
        {
            ClassificationId = classification_id;
            ClassificationName = classification_name;

        }

        HashSet<SubstanceInfo> _substances = new HashSet<SubstanceInfo>();
        internal void AddSubstance(SubstanceInfo substance)
        {
            // As in ClassificationGroup, the parent link is set even when the add below fails.
            substance.Parent = this;
            if (!_substances.Add(substance))
            {
                throw new Exception(String.Format("The substance info {0} is already in the hashset.", substance.Id));
            }
        }

        public String ClassificationId { get; private set; }
        public String ClassificationName { get; private set; }

        public IEnumerable<SubstanceInfo> Substances
        {
            get
            {
                return _substances.AsEnumerable<SubstanceInfo>();
            }
        }

        public ClassificationGroup Parent { get; internal set; }
    }

    class SubstanceInfo
    {
        public String Id { get; private set; }

        public String SubstanceName { get; private set; }




        public String AdditionalTest { get; private set; }

        public ClassificationInfo Parent { get; internal set; }
        
        /// <summary>
        /// Requires a substance that has an additional test, so every entry carries
        /// AdditionalTestText.
        /// </summary>
        public SubstanceInfo(Obrinex.Chemometrics.CID.SubstanceStructure.Substance substance)
        {
            if (substance == null)
            {
                throw new NullReferenceException("Substance may not be null.");
            }

            if (!substance.HasAdditionalTest)
            {
                throw new ArgumentException("The given substance has no additional test");
            }

            Id = substance.Id;
            SubstanceName = substance.GetPrimaryName();
            AdditionalTest = substance.AdditionalTestText;
        }
    }


}

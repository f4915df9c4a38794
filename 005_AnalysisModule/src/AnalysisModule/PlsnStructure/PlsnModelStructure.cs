/*
 * Builds the in-memory set of applications from a root directory and offers static checks over
 * application descriptions. The constructor finds every top-level subdirectory ending in
 * _application, reads the shared global_application_info.xml into ApplicationInfo and creates one
 * PlsnApplicationLoader per subdirectory. CheckDataConsistency is separate and static: it runs
 * four checks over a list of PlsnApplication objects and gathers their messages. It logs each
 * message as critical, then throws one exception if any were found. GetApplicationBy looks a
 * loaded application up by its name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Obrinex.AnalysisModule.PlsStructure;
using Obrinex.Common.LogWriter;
using Obrinex.Unix;

namespace Obrinex.AnalysisModule.PlsnStructure
{
    public class PlsnModelStructure
    {
        public List<PlsnApplicationLoader> Applications { get; private set; } = new();

        public PlsnModelStructure(string application_dir_path)
        {
            LoadApplications(application_dir_path);
        }

        void LoadApplications(string applications_dir_path)
        {
            // Only direct children of the given directory are searched, so nested application
            // folders are not found.
            string[] appSubDirPaths = Directory.GetDirectories(applications_dir_path, "*_application", SearchOption.TopDirectoryOnly);
            if (appSubDirPaths.Length == 0)
            {
                // An empty root fails here, before the global info file is read.
                throw new Exception(string.Format(Catalog.GetString("Could not find any application in {0}"), applications_dir_path));
            }
            string global_info_path = Path.Combine(applications_dir_path, "global_application_info.xml");
            ApplicationInfo = PlsnMetaData.Read(global_info_path);

            // Any loader that throws, for a missing description or required PDF, aborts the whole
            // construction, so the caller gets no object.
            foreach (string appSubDirPath in appSubDirPaths)
            {
                Applications.Add(new PlsnApplicationLoader(appSubDirPath));
            }

        }

        /// <summary>
        /// All four checks run to completion before anything is thrown, so one call reports every
        /// inconsistency at once. The thrown message points to the log rather than listing the
        /// errors.
        /// </summary>
        public static void CheckDataConsistency(List<PlsnApplication> applications)
        {
            List<string> errors = [];
            //Check applicationsId and applicationName
            errors.AddRange(CheckPlsnApplications(applications));
            errors.AddRange(CheckPlsnModels(applications));
            errors.AddRange(CheckPlsnClassifiers(applications));
            errors.AddRange(CheckPlsnModelClassifierRelations(applications));

            foreach (var error in errors)
            {
                LogWriter.AddEntry(LogType.Critical, error, true);
            }

            if(errors.Count > 0)
            {
                throw new Exception(Catalog.GetString("Some inconsistencies occurred. Please check log file."));
            }
        }

        static List<string> CheckPlsnApplications(List<PlsnApplication> applications)
        {
            List<string> errors = [];

            // Match searches anywhere in the Id, so any Id containing PLSA_ plus three digits
            // passes, for example PLSA_0421. A null ApplicationId makes Match throw
            // ArgumentNullException instead of adding an error.
            Regex regexId = new(@"PLSA_\d{3}");
            Dictionary<string, string> applicationIdToName = new();
            HashSet<string> applicationNames = new();

            foreach (var application in applications)
            {
                if (!regexId.Match(application.ApplicationId).Success)
                {
                    string error = string.Format(Catalog.GetString("The application {0} has an invalid Id format {1} (PLSA_ddd)"), application.ApplicationName, application.ApplicationId);
                    errors.Add(error);
                }

                // The first application with a given Id is kept as the reference, and each later
                // duplicate adds one error naming itself and that first one. Example: three
                // applications sharing PLSA_001 give two errors.
                if (applicationIdToName.ContainsKey(application.ApplicationId))
                {
                    string otherApplicationName = applicationIdToName[application.ApplicationId];
                    string error = string.Format(Catalog.GetString("The applications {0} and {1} has the same application Id {2}."), application.ApplicationName, otherApplicationName, application.ApplicationId);
                    errors.Add(error);
                }
                else
                {
                    applicationIdToName.Add(application.ApplicationId, application.ApplicationName);
                }

                // HashSet.Add returns false on a repeat, so a name seen twice produces one error
                // per extra occurrence.
                if (!applicationNames.Add(application.ApplicationName))
                {
                    string error = string.Format(Catalog.GetString("The application name {0} is not unique."), application.ApplicationName);
                    errors.Add(error);
                }
            }

            return errors;
        }

        static List<string> CheckPlsnModels(List<PlsnApplication> applications)
        {
            Regex regexId = new(@"PLSM_\d{3}");
            List<string> result_errors = [];

            foreach (PlsnApplication app in applications)
            {
                // The Id and name sets are created per application, so the same model Id in two
                // different applications is allowed.
                HashSet<string> ids = new();
                HashSet<string> names = new();
                foreach (PlsnModelData model in app.ModelData)
                {
                    if (!regexId.Match(model.Id).Success)
                    {
                        string error = Catalog.GetString("[Application (Name  {0}, Id = {1})] Model {2} has an invalid Id format {3} (PLSM_ddd)");
                        result_errors.Add(string.Format(error, app.ApplicationName, app.ApplicationId, model.Name, model.Id));
                    }

                    if (!ids.Add(model.Id))
                    {
                        string error = Catalog.GetString("[Application (Name  {0}, Id = {1})] The model Id {2} is not unique.");
                        result_errors.Add(string.Format(error, app.ApplicationName, app.ApplicationId, model.Id));
                    }

                    if (!names.Add(model.Name))
                    {
                        string error = Catalog.GetString("[Application (Name  {0}, Id = {1})] The model name {2} is not unique.");
                        result_errors.Add(string.Format(error, app.ApplicationName, app.ApplicationId, model.Name));
                    }
                }
            }
            return result_errors;
        }

        static List<string> CheckPlsnClassifiers(List<PlsnApplication> applications)
        {
            Regex regexId = new(@"PLSC_\d{3}");
            List<string> result_errors = [];
            foreach (PlsnApplication app in applications)
            {
                // Uniqueness is again checked per application, so classifier Ids and names may
                // repeat across applications.
                HashSet<string> ids = new();
                HashSet<string> names = new();

                foreach (PlsnClassifier classifier in app.Classifiers)
                {
                    if (!regexId.Match(classifier.Id).Success)
                    {
                        string error = Catalog.GetString("[Application (Name  {0}, Id = {1})] Classifier {2} has an invalid Id format {3} (PLSC_ddd)");
                        result_errors.Add(string.Format(error, app.ApplicationName, app.ApplicationId, classifier.Name, classifier.Id));
                    }
                    if (!ids.Add(classifier.Id))
                    {
                        string error = Catalog.GetString("[Application (Name  {0}, Id = {1})] The classifier Id {2} is not unique.");
                        result_errors.Add(string.Format(error, app.ApplicationName, app.ApplicationId, classifier.Id));
                    }

                    if (!names.Add(classifier.Name))
                    {
                        string error = Catalog.GetString("[Application (Name  {0}, Id = {1})] The classifier name {2} is not unique.");
                        result_errors.Add(string.Format(error, app.ApplicationName, app.ApplicationId, classifier.Name));
                    }
                }
            }
            return result_errors;
        }

        static List<string> CheckPlsnModelClassifierRelations(List<PlsnApplication> applications)
        {
            List<string> result_errors = [];
            // Checks both directions within each application: every model must have a criterion in
            // every classifier, and every criterion must point to an existing model. The first
            // direction covers Classify's lookup with First whenever a result's ModelId is one of
            // the application's model Ids.
            foreach (PlsnApplication application in applications)
            {
                foreach (PlsnModelData modelData in application.ModelData)
                {
                    foreach (PlsnClassifier classifier in application.Classifiers)
                    {
                        // Example: with models PLSM_001 and PLSM_002 and a classifier holding only
                        // a PLSM_001 criterion, one error is added for PLSM_002.
                        // NoResultClassifier is not in Classifiers, so it is not checked.
                        if (!classifier.DetectionCriteria.Select(c => c.ModelId).ToList().Contains(modelData.Id))
                        {
                            string error = Catalog.GetString("[Application (Name  {0}, Id = {1})] [Classifier (Name  {2}, Id = {3})] Classifier does not implement a criterion with model Id {4}.");
                            result_errors.Add(string.Format(error, application.ApplicationName, application.ApplicationId, classifier.Name, classifier.Id, modelData.Id));
                        }
                    }
                }

                // Model Ids are collected once per application for the reverse check.
                List<string> modelDataIds = application.ModelData.Select(m => m.Id).ToList();
                foreach (PlsnClassifier classifier in application.Classifiers)
                {
                    foreach (PlsnDetectionCriterion criterion in classifier.DetectionCriteria)
                    {
                        if (!modelDataIds.Contains(criterion.ModelId))
                        {
                            string error = Catalog.GetString("[Application (Name  {0}, Id = {1})] [Classifier (Name  {2}, Id = {3})] Criterion Id {4} has no relations to the model ids.");
                            result_errors.Add(string.Format(error, application.ApplicationName, application.ApplicationId, classifier.Name, classifier.Id, criterion.ModelId));
                        }
                    }
                }
            }
            return result_errors;
        }

        #region Load/Read PLSN files
        /// <summary>
        /// Compares the given name with ApplicationName exactly. Returns null when no application
        /// matches, and the first loaded one when several share the name.
        /// </summary>
        public PlsnApplicationLoader GetApplicationBy(string model_class_name)
        {
            return Applications.FirstOrDefault(a => a.Description.ApplicationName == model_class_name);
        }

        /// <summary>
        /// Set once in LoadApplications from global_application_info.xml.
        /// </summary>
        public PlsnMetaData ApplicationInfo { get; private set; }

        #endregion
    }
}

/*
 * Exports the scores of a PCA model as a GGobi XML dataset with one record per score vector. An
 * optional whitelist, tested by IsNotInWhitelist against the model structure's classification
 * groups, decides which identities are written. The same test runs twice: once to count records
 * for the header and once to write them. Each identity id is resolved to a sample name through the
 * model structure, and a marker substance database, when given, supplies colour and glyph values.
 */
using System;
using System.IO;

using Obrinex.Chemometrics.Method.PCA;
using System.Linq;
using System.Collections.Generic;
using Obrinex.Chemometrics.CID.ModelStructure;
using Obrinex.Chemometrics.CID.SubstanceStructure;
using Substance = Obrinex.Chemometrics.CID.SubstanceStructure.Substance;



namespace Obrinex.Chemometrics.IO.PCA 
{
    public static class GGobi
    {
        public static void Write(PcaModel model, Obrinex.Chemometrics.CID.ModelStructure.Structure model_structure, Obrinex.Chemometrics.CID.SubstanceStructure.Structure marker_db, string file_path)
        {
            Write(model, model_structure, marker_db, null, file_path);
        }



        public static void Write(PcaModel model, Obrinex.Chemometrics.CID.ModelStructure.Structure model_structure, Obrinex.Chemometrics.CID.SubstanceStructure.Structure marker_db, List<string> whitelist, string file_path)
        {
            // This is a coarse check. The whitelist passes when at least one entry is a key of
            // model.Identities, and a null whitelist skips the check. Identities admitted later
            // only through their classification group do not count here.
            var white_list_valid = true;

            if (whitelist != null)
            {
                white_list_valid = false;

                foreach (var id in whitelist)
                {
                    if (model.Identities.ContainsKey(id))
                    {
                        white_list_valid = true;
                        break;
                    }
                }
            }

            if (!white_list_valid)
            {
                throw new EmptyGGobiFileException("Cannot write GGobi file: None of the specified Identity IDs could be found in the Model.");   
            }

            using (var sw = new StreamWriter(file_path))
            {
                sw.WriteLine(@"<?xml version=""1.0""?>
<!DOCTYPE ggobidata SYSTEM ""ggobi.dtd"">

<ggobidata count=""1"">
<data name=""{0}"">
<description>
This is XML created by HCL ({1})
</description>", System.Security.SecurityElement.Escape(model.Name), DateTime.Now);

                // There are two categorical columns, ID and Resolved, plus one real column per
                // component, so ProjectionDimension 3 gives a count of 5.
                sw.WriteLine(@"<variables count=""{0}"">", model.ProjectionDimension + 2);
                sw.WriteLine(@"<categoricalvariable name=""ID"" levels=""auto""/>");
                sw.WriteLine(@"<categoricalvariable name=""Resolved"" levels=""auto""/>");

                for (var d = 0; d < model.ProjectionDimension; d++)
                {
                    sw.WriteLine(@"<realvariable name=""PC{0}"" nickname=""PC{0}""/>", d+1);
                }

                sw.WriteLine(@"</variables>");


                // The records count must equal the number of record elements written below, so
                // this pass applies the same filter and sums the score vectors of each kept
                // identity.
                var count = 0;

                foreach (var id in model.Identities.Values)
                {
                     if (!IsNotInWhitelist(model.ModelId, id, model_structure, whitelist))
                     {
                        count += id.Scores.Count;
                     }
                }

                sw.WriteLine(@"<records count=""{0}"" glyph=""fc 1"" color=""7"">", count);

                // A fixed en-US culture writes score values with a period as the decimal separator
                // on any machine.
                var ci = new System.Globalization.CultureInfo("en-US");

                foreach (var id in model.Identities.Values)
                {
                     if (!IsNotInWhitelist(model.ModelId, id, model_structure, whitelist))
                     {
                        var name          = id.Id;
                        var resolved      = id.Id;
                        var color         = "7";
                        var glyph         = "fc 2";
                        var add           = string.Empty;

                        var model_key = model.ModelId;

                        if (model_structure != null)
                        {
                           // Resolution is tried in order. If the id itself is a sample of this
                           // model, the suffix is " (A)". Otherwise, if the id minus a leading B
                           // or C is a sample, the suffix is " (B)" or " (C)" and name loses the
                           // letter. For example, "B17", with "17" a sample and "B17" not, gives
                           // name "17". Ids matching none of these keep their raw value and get no
                           // suffix.
                           if (model_structure.Models.Any(m => m.Id == model.ModelId))
                           {
                              if (model_structure.GetModel(model_key).ContainsSample(resolved))
                              {
                                 resolved = model_structure.GetModel(model_key).GetSampleNameInfo(resolved);
                                 add = " (A)";
                              }
                              else if (resolved.StartsWith("B", StringComparison.InvariantCulture) && model_structure.GetModel(model_key).ContainsSample(resolved.Substring(1)))
                              {
                                 name = resolved.Substring(1);
                                 resolved = model_structure.GetModel(model_key).GetSampleNameInfo(resolved.Substring(1));
                                 add = " (B)";
                              }
                              else if (resolved.StartsWith("C", StringComparison.InvariantCulture) && model_structure.GetModel(model_key).ContainsSample(resolved.Substring(1)))
                              {
                                 name = resolved.Substring(1);
                                 resolved = model_structure.GetModel(model_key).GetSampleNameInfo(resolved.Substring(1));
                                 add = " (C)";
                              }
                           }
                        }

                        // Substance? Find out primary name for colouring
                        Substance substance = null;

                        // The substance lookup uses the resolved sample name, not the raw id;
                        // without a match the default colour and glyph stay.
                        if (marker_db != null && marker_db.ContainsSample(resolved))
                        {
                           substance = marker_db.GetSubstance(marker_db.GetSubstanceId(resolved));
                        }

                        if (substance != null)
                        {
                           color = substance.GetPrimaryName();

                           if (!String.IsNullOrEmpty(substance.GetPrimaryLatinName()))
                           {
                              glyph = substance.GetPrimaryLatinName();                               
                           }
                        }

                        // Replace xml control charachters.
                        resolved = resolved.Replace("&", "&amp;");
                        // The ampersand is replaced first, so the entities added for > and < are
                        // not escaped again; this is why resolved is written below without
                        // SecurityElement.Escape.
                        resolved = resolved.Replace(">", "&gt;");
                        resolved = resolved.Replace("<", "&lt;");
                        
                        for (var f = 0; f < id.Scores.Count; f++)
                        {
                           var scores = id.Scores[f];

                           // When FullNames is non-empty it must hold an entry for every score
                           // index, since FullNames[f] labels the f-th score vector. Otherwise all
                           // records of the identity use name as their label.
                           if (id.FullNames.Count  > 0)
                           {
                              sw.WriteLine(@"<record label=""{0}"" color=""{1}"" glyph=""{2}"">", System.Security.SecurityElement.Escape(id.FullNames[f]), System.Security.SecurityElement.Escape(color), System.Security.SecurityElement.Escape(glyph));
                           }
                           else
                           {
                              sw.WriteLine(@"<record label=""{0}"" color=""{1}"" glyph=""{2}"">", System.Security.SecurityElement.Escape(name), System.Security.SecurityElement.Escape(color), System.Security.SecurityElement.Escape(glyph));
                           }

                           // The suffix is appended after escaping, to both string columns.
                           sw.Write(@"<string>{0}</string> <string>{1}</string>", System.Security.SecurityElement.Escape(name)+add, resolved+add);

                           foreach (var s in scores)
                           {
                              sw.Write(@" <real>{0}</real>", s.ToString(ci));
                           }

                           sw.WriteLine(@"</record>");
                        }
                     }
                }

                sw.WriteLine(@"</records>
</data>
</ggobidata>");
            }
        }


        /// <summary>
        /// Returns true when an identity must be left out, and a null whitelist leaves nothing out.
        /// An identity that is not a sample of this model (structure null, model absent or sample
        /// absent) stays only if its own Id is listed. A sample stays only if some id in its
        /// classification group is listed: with whitelist ["X"] and group {"S1","X"}, "S1" is kept.
        /// The raw Id is used, so a B- or C-prefixed id is not matched through its stripped form.
        /// </summary>
        private static bool IsNotInWhitelist(string model_id, PcaModel.Identity distribution, Obrinex.Chemometrics.CID.ModelStructure.Structure model_structure, List<string> whitelist)
        {
           if (whitelist != null)
           {
              if (model_structure == null || !model_structure.Models.Any(m => m.Id == model_id) || !model_structure.GetModel(model_id).ContainsSample(distribution.Id))
              {
                 if (!whitelist.Contains(distribution.Id))
                 {
                    return true;
                 }
              }

              if (model_structure != null && model_structure.Models.Any(m => m.Id == model_id) && model_structure.GetModel(model_id).ContainsSample(distribution.Id))
              {
                 var cl = model_structure.GetModel(model_id).GetClassificationId(distribution.Id);
                 var r = model_structure.GetModel(model_id).GetAllSampleIds(cl);

                 var n = false;
                 foreach (var id in r)
                 {
                    if (whitelist.Contains(id))
                    {  
                       n = true;
                    }
                 }

                 if (!n)
                 {
                    return true;
                 }
              }
           }

           return false;
        }
    }

    public class EmptyGGobiFileException : Exception
    {
        public EmptyGGobiFileException(string msg)
            : base(msg)
        {
        }
    }
}

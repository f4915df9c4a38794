/*
 * Exercises the substance-structure and model-structure types end to end, building them from
 * Redmine issues and hand-assembled model trees. SubstanceStructure and ModelStructure are the
 * shared fixtures: the first creates five issues, rebuilds Sample and Substance objects from what
 * the API returns, and adds them to an empty structure. The second builds one model whose
 * classifications point at the same sample IDs, so the two structures can be combined. The tests
 * round-trip both through files, streams and local HTTP or HTTPS servers, then check the
 * permissible-misclassification rules and the GGobi score export against them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Obrinex.Chemometrics.CID.SubstanceStructure;
using Obrinex.Chemometrics.CID.Validation;
using Obrinex.Chemometrics.IO.ModelStructure;
using Obrinex.Chemometrics.IO.PCA;
using Redmine.Net.Api.Types;
using Xunit;
using MS = Obrinex.Chemometrics.CID.ModelStructure;
using RedmineIssue = Redmine.Net.Api.Types.Issue;

namespace Obrinex.Tests.Chemometrics
{
    /// <summary>
    /// Substance structure (from Redmine issues; XML file, stream, bytes, HTTP), model structure (Model, ModelClass,
    /// Classification), permissible misclassifications, validation definitions and the GGobi export.
    /// </summary>
    public class StructureTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for every test, so each test gets its own uniquely
        /// named temporary directory. Dispose deletes it recursively, together with any files the
        /// test wrote.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "chemo_struct_" + Guid.NewGuid().ToString("N"));

        public StructureTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Minimal substance-structure XML with no substances. SubstanceStructure reads it as a
        /// base and then fills it through AddSubstance.
        /// </summary>
        const string EmptySubstanceStructure =
            "<Structure xmlns=\"http://www.obrinex.com/cid/substance-structure\"><OriginProject>Primary</OriginProject><Substances/></Structure>";

        /// <summary>A primary Redmine issue carrying every custom field (empty unless given).</summary>
        internal static RedmineIssue NewIssue(int tracker, int status, string subject, Dictionary<CustomFieldType, string> fields)
        {
            // Every CustomFieldType gets exactly one value, empty unless the caller supplied it.
            // Sample and Substance therefore find each field on the issue, and a test can leave
            // out just the field it wants to break.
            return new RedmineIssue
            {
                Subject = subject,
                Description = string.Empty,
                Author = new IdentifiableName { Id = 1, Name = "Lab" },
                Project = new IdentifiableName { Id = (int)ProjectType.Primary },
                Tracker = new IdentifiableName { Id = tracker },
                Status = new IdentifiableName { Id = status },
                Priority = new IdentifiableName { Id = (int)PriorityType.Normal },
                AssignedTo = new IdentifiableName { Id = (int)AssignedToType.Chemometrics },
                StartDate = new DateTime(2024, 3, 1),
                CustomFields = Enum.GetValues<CustomFieldType>().Select(f => new IssueCustomField
                {
                    Id = (int)f,
                    Values = new List<CustomFieldValue> { new CustomFieldValue { Info = fields.TryGetValue(f, out string v) ? v : string.Empty } },
                }).ToList(),
            };
        }

        /// <summary>
        /// Tracker 7 with a released sample status. The substance class is written as "Name [Id]",
        /// which Sample later splits into SubstanceClassName "Sugars" and SubstanceClassId "K1".
        /// </summary>
        static RedmineIssue SampleIssue(string sample_id, string batch, string acquisition = "Diffuse Reflexion") =>
            NewIssue(7, (int)SampleStatusType.Released, "Lactose " + sample_id, new()
            {
                [CustomFieldType.SubstanceClassName] = "Sugars [K1]",
                [CustomFieldType.SampleId] = sample_id,
                [CustomFieldType.BatchId] = batch,
                [CustomFieldType.AcquisitionType] = acquisition,
                [CustomFieldType.ExpirationDate] = "2026-05-31",
            });

        /// <summary>
        /// Tracker 8 with a released substance status. LatinNames is newline-separated, and its
        /// first entry is the one GetPrimaryLatinName returns.
        /// </summary>
        static RedmineIssue SubstanceIssue(string substance_id, string name) =>
            NewIssue(8, (int)SubstanceStatusType.Released, name, new()
            {
                [CustomFieldType.SubstanceClassName] = "Sugars [K1]",
                [CustomFieldType.SubstanceId] = substance_id,
                [CustomFieldType.LatinNames] = "Lactosum\nLactosum monohydricum",
                [CustomFieldType.AlternateNames] = "Milk sugar",
            });

        /// <summary>Substances S1 (samples 4711, 4712SI) and S2 (sample 0815), loaded from a Redmine stand-in.</summary>
        internal static Structure SubstanceStructure(RedmineApi redmine)
        {
            int s4711 = redmine.CreateObject(SampleIssue("4711", "B-1")).Id;
            // A non-default acquisition type. The sample read back has
            // AcquisitionType.SampleInsert and the ID "4712SI", not "4712".
            int s4712 = redmine.CreateObject(SampleIssue("4712", "B-2", "Probeneinsatz")).Id;
            int s0815 = redmine.CreateObject(SampleIssue("0815", "C-9")).Id;
            int lactose = redmine.CreateObject(SubstanceIssue("S1", "Lactose")).Id;
            int glucose = redmine.CreateObject(SubstanceIssue("S2", "Glucose")).Id;

            // Re-fetches each issue by its returned ID, so the Sample is built from what the API
            // hands back rather than from the object given to CreateObject.
            Sample Get(int id) => new Sample(redmine.GetObject<RedmineIssue>(id.ToString(), null));

            // Starts from the byte-array overload of Read; the file, stream and Uri overloads are
            // exercised in the tests below.
            Structure structure = Structure.Read(Encoding.UTF8.GetBytes(EmptySubstanceStructure));
            structure.AddSubstance(new Substance(redmine.GetObject<RedmineIssue>(lactose.ToString(), null), new HashSet<Sample> { Get(s4711), Get(s4712) }));
            structure.AddSubstance(new Substance(redmine.GetObject<RedmineIssue>(glucose.ToString(), null), new HashSet<Sample> { Get(s0815) }));
            return structure;
        }

        /// <summary>Model M1 with classifications C1 (substance S1: 4711 calibration, 4712SI validation) and C2 (S2: 0815).</summary>
        internal static MS.Structure ModelStructure(Guid substance_structure)
        {
            var structure = new MS.Structure(substance_structure, "4.2", PCA.VERSION);
            var model_class = new MS.ModelClass(structure, "K1", "k1", "Sugars");
            model_class.ModelIds.Add("M1");
            structure.ModelClasses.Add(model_class);
            var model = new MS.Model(structure, "M1", "m1", "Sugar model");
            structure.Models.Add(model);

            // Builds one branch of the tree: classification, then substance, then a single
            // identity, then its samples. Each child takes its parent in the constructor and is
            // also appended to the parent's list. The lower-case second argument and the "i"/"k"
            // prefixes only give each node a distinct key.
            void Add(string classification_id, string substance_id, params (string id, MS.SampleUsageType usage)[] samples)
            {
                var classification = new MS.Classification(model, classification_id, classification_id.ToLower(), "Class " + classification_id);
                var substance = new MS.Substance(classification, substance_id, substance_id.ToLower()) { PrimaryNameInfo = "Name of " + substance_id };
                var identity = new MS.Identity(substance, "i" + substance_id);
                foreach (var (id, usage) in samples)
                {
                    identity.Samples.Add(new MS.Sample(identity, id, "k" + id) { SampleUsage = usage });
                }
                substance.Identities.Add(identity);
                classification.Substances.Add(substance);
                model.Classifications.Add(classification);
            }

            Add("C1", "S1", ("4711", MS.SampleUsageType.Calibration), ("4712SI", MS.SampleUsageType.Validation));
            // Both usage flags are combined. As a result, 0815 counts as a calibration sample
            // alongside 4711, while 4712SI, which is validation only, does not; see
            // CalibrationSampleIds in the query test.
            Add("C2", "S2", ("0815", MS.SampleUsageType.Calibration | MS.SampleUsageType.Validation));
            structure.SetParents();
            return structure;
        }


        [Fact]
        public void SubstanceStructure_FromRedmineIssuesThroughFileStreamAndHttp()
        {
            // Each test builds its RedmineApi with a base URL made unique by a fresh GUID.
            var redmine = new RedmineApi("http://redmine.test/" + Guid.NewGuid().ToString("N"), "key");
            Structure structure = SubstanceStructure(redmine);

            string path = Path.Combine(dir, "substances.xml");
            Structure.Write(structure, path);
            Structure read = Structure.Read(path);

            Assert.Equal(structure.Guid, read.Guid);
            Assert.Equal("S1", read.GetSubstanceId("4711"));
            // The issue was created with sample ID "4712" and acquisition "Probeneinsatz"; the
            // structure stores it under the suffixed ID.
            Assert.Equal("S1", read.GetSubstanceId("4712SI"));   // sample insert: "SI" appended
            Assert.Equal(AcquisitionType.SampleInsert, read.GetSample("4712SI").AcquisitionType);
            Assert.Equal("C-9", read.GetBatchNumber("0815"));
            Assert.Equal(new DateTime(2026, 5, 31), read.GetSample("4711").ExpirationDate);
            Assert.True(read.IsSameSubstance("4711", "4712SI"));
            Assert.False(read.IsSameSubstance("4711", "0815"));
            Assert.Equal("Lactose", read.GetPrimaryName("S1"));
            // Only the first line of "Lactosum\nLactosum monohydricum" is returned.
            Assert.Equal("Lactosum", read.GetPrimaryLatinName("S1"));
            Assert.Equal(new[] { "Milk sugar" }, read.GetAlternativeNames("S1"));
            Assert.Equal("Sugars", read.GetSubstanceClassName("K1"));
            Assert.Equal(AssignedToType.Chemometrics, read.GetSample("0815").AssignedTo);
            // Unknown sample IDs raise an exception instead of returning null.
            Assert.Throws<KeyNotFoundException>(() => read.GetSample("9999"));

            using (var stream = File.OpenRead(path))
            {
                Assert.Equal(3, Structure.Read(stream).GetSampleIds().Count());
            }

            // served over HTTP from this machine
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 lets the OS pick a free port. The listener is stopped right after
            // reading the port, so HttpListener can register a prefix on it.
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            byte[] xml = File.ReadAllBytes(path);
            Task server = Task.Run(async () =>
            {
                // The server answers exactly two requests, the valid file and the missing one; any
                // other path gets a 404 with an empty body.
                for (int i = 0; i < 2; i++)
                {
                    HttpListenerContext context = await http.GetContextAsync();
                    if (context.Request.Url.AbsolutePath == "/substance-structure.xml")
                    {
                        await context.Response.OutputStream.WriteAsync(xml);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    // Closing the response ends the exchange, so Structure.Read sees a complete
                    // body.
                    context.Response.Close();
                }
            });

            Structure served = Structure.Read(new Uri($"http://127.0.0.1:{port}/substance-structure.xml"));
            Assert.Equal(structure.Guid, served.Guid);
            Assert.Equal("S2", served.GetSubstanceId("0815"));
            // The 404 from the server must surface as an exception from Read, not as an empty
            // structure.
            Assert.ThrowsAny<Exception>(() => Structure.Read(new Uri($"http://127.0.0.1:{port}/missing.xml")));
            // Waiting on the server task confirms both requests arrived; without it an unanswered
            // GetContextAsync could go unnoticed.
            Assert.True(server.Wait(5000));
        }

        [Fact]
        public void SubstanceStructure_HttpsWithAndWithoutCertificateCheck()
        {
            var redmine = new RedmineApi("http://redmine.test/" + Guid.NewGuid().ToString("N"), "key");
            string path = Path.Combine(dir, "substances.xml");
            Structure.Write(SubstanceStructure(redmine), path);
            byte[] body = File.ReadAllBytes(path);

            // a self-signed server on 127.0.0.1, answering each connection with the structure
            using RSA rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 generated = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            using X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(generated.Export(X509ContentType.Pfx), null);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task server = Task.Run(async () =>
            {
                // Two connections are expected. The first, from the default Read, fails in the
                // handshake and lands in the catch block. The second, with the check off, receives
                // the file.
                for (int i = 0; i < 2; i++)
                {
                    using TcpClient client = await listener.AcceptTcpClientAsync();
                    using var ssl = new SslStream(client.GetStream());
                    try
                    {
                        await ssl.AuthenticateAsServerAsync(certificate);
                        var buffer = new byte[4096];
                        string header = string.Empty;
                        // Reads until the blank line that ends the request headers, because the
                        // request itself is ignored. A closed connection (n == 0) stops the loop
                        // early.
                        while (!header.Contains("\r\n\r\n"))
                        {
                            int n = await ssl.ReadAsync(buffer);
                            if (n == 0) break;
                            header += Encoding.ASCII.GetString(buffer, 0, n);
                        }
                        // A Content-Length plus Connection: close lets the client know where the
                        // body ends without chunked encoding.
                        await ssl.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                        await ssl.WriteAsync(body);
                    }
                    catch (Exception)
                    {
                        // the client refused the certificate
                    }
                }
            });

            var uri = new Uri($"https://127.0.0.1:{port}/substance-structure.xml");
            var refused = Assert.ThrowsAny<Exception>(() => Structure.Read(uri));
            // The failure is wrapped: the certificate rejection arrives as the inner exception of
            // what Read throws.
            Assert.IsType<System.Security.Authentication.AuthenticationException>(refused.InnerException);
            // The second argument turns off certificate validation, so the same self-signed server
            // is now accepted.
            Structure read = Structure.Read(uri, false);
            Assert.Equal("S1", read.GetSubstanceId("4711"));
            Assert.True(server.Wait(5000));
            listener.Stop();
        }

        [Fact]
        public void Redmine_UpdateIssuePropertyAndIssueRules()
        {
            var redmine = new RedmineApi("http://redmine.test/" + Guid.NewGuid().ToString("N"), "key");
            int id = redmine.CreateObject(SampleIssue("4711", "B-1")).Id;

            // UpdateIssueProperty takes either a custom field name such as "BatchId" or a built-in
            // property such as "Subject" or "Status". For Status, the value is a status name,
            // mapped to its ID.
            redmine.UpdateIssueProperty(id, ProjectType.Primary, "BatchId", "B-7");
            redmine.UpdateIssueProperty(id, ProjectType.Primary, "Subject", "Lactose 4711 (new)");
            redmine.UpdateIssueProperty(id, ProjectType.Primary, "Status", "Validation");

            var sample = new Sample(redmine.GetObject<RedmineIssue>(id.ToString(), null));
            Assert.Equal("B-7", sample.BatchNumber);
            Assert.Equal("Lactose 4711 (new)", sample.Subject);
            Assert.Equal(SampleStatusType.Validation, sample.Status);
            // The substance class and priority survive the updates unchanged.
            Assert.Equal("K1", sample.SubstanceClassId);
            Assert.Equal("Sugars", sample.SubstanceClassName);
            Assert.Equal(PriorityType.Normal, sample.Priority);

            // The issue belongs to the primary project, so updating it as the Usa project is
            // rejected. The next two lines reject an unknown field name and an unknown status
            // name.
            Assert.Throws<ArgumentException>(() => redmine.UpdateIssueProperty(id, ProjectType.Usa, "BatchId", "x"));
            Assert.Throws<ArgumentException>(() => redmine.UpdateIssueProperty(id, ProjectType.Primary, "NoSuchField", "x"));
            Assert.Throws<ArgumentException>(() => redmine.UpdateIssueProperty(id, ProjectType.Primary, "Status", "NoSuchStatus"));

            // a sample is built only from a sample tracker, with a well-formed substance class and acquisition type
            var substance_issue = SubstanceIssue("S1", "Lactose");
            // Tracker 8 is a substance tracker, so building a Sample from it fails with
            // TypeLoadException.
            Assert.Throws<TypeLoadException>(() => new Sample(substance_issue));
            // A class name without a bracketed ID, combined with an unknown acquisition type, must
            // fail with FormatException.
            Assert.Throws<FormatException>(() => new Sample(NewIssue(7, 15, "x", new() { [CustomFieldType.SubstanceClassName] = "Sugars", [CustomFieldType.AcquisitionType] = "Transflexion" })));
            // The class is well formed but the acquisition field is empty, which gives
            // ArgumentException instead.
            Assert.Throws<ArgumentException>(() => new Sample(NewIssue(7, 15, "x", new() { [CustomFieldType.SubstanceClassName] = "Sugars [K1]" })));

            // an issue of the Brazilian project: its own field, status and assignee IDs, mapped by name
            var brazil = new RedmineIssue
            {
                Subject = "Lactose 4711",
                Author = new IdentifiableName { Name = "Lab" },
                Project = new IdentifiableName { Id = (int)ProjectType.Brazil },
                Tracker = new IdentifiableName { Id = 19 },
                Status = new IdentifiableName { Id = 54 },         // Released
                Priority = new IdentifiableName { Id = (int)PriorityType.High },
                AssignedTo = new IdentifiableName { Id = 149 },    // Service
                CustomFields = Enumerable.Range(96, 31).Select(f => new IssueCustomField
                {
                    Id = f,
                    Values = new List<CustomFieldValue> { new CustomFieldValue { Info = f switch { 99 => "Açúcares [K1]", 110 => "4711", 111 => "L-9", 112 => "Fornecedor", 115 => "Sample insert", _ => "" } } },
                }).ToList(),
            };
            // Field 110 carries sample ID "4711" and field 115 holds "Sample insert". Together
            // they give the ID "4711SI" and AcquisitionType.SampleInsert, just as "Probeneinsatz"
            // does for primary issues.
            var international = new Sample(brazil);
            Assert.False(international.IsPrimarySubstanceStructure);
            Assert.Equal(SampleStatusType.Released, international.Status);
            Assert.Equal(AssignedToType.Service, international.AssignedTo);
            Assert.Equal(AcquisitionType.SampleInsert, international.AcquisitionType);
            Assert.Equal("4711SI", international.Id);
            Assert.Equal("Fornecedor", international.Supplier);
            Assert.Equal("Açúcares", international.SubstanceClassName);
            // Tracker 7 is accepted for the primary-project issues above but rejected for a
            // Brazil-project issue, so tracker IDs are checked per project.
            brazil.Tracker.Id = 7;
            Assert.Throws<TypeLoadException>(() => new Sample(brazil));

            Assert.Equal(ProjectType.Brazil, RedmineApi.GetProjectType(Obrinex.Common.I18n.CatalogLocale.LocaleType.pt_BR));
            Assert.True(RedmineApi.IsPrimarySubstanceStructure(ProjectType.TestEnvironment));
            Assert.False(RedmineApi.IsPrimarySubstanceStructure(ProjectType.Usa));
            // Of the project types shown, AdditionalTests is the one that raises instead of
            // answering true or false.
            Assert.Throws<ArgumentException>(() => RedmineApi.IsPrimarySubstanceStructure(ProjectType.AdditionalTests));
        }

        [Fact]
        public void ModelStructure_WriteReadUpdateAndQueries()
        {
            MS.Structure structure = ModelStructure(Guid.NewGuid());
            string path = Path.Combine(dir, "model-structure.xml");

            // Update is called with no file present yet and creates it. The timestamp taken next
            // is the baseline for the unchanged-rewrite check.
            MS.Structure.Update(structure, path);
            DateTime written = File.GetLastWriteTimeUtc(path);
            MS.Structure read = MS.Structure.Read(path);
            // Equality compares the whole tree, so the read copy must match the built structure
            // node for node.
            Assert.Equal(structure, read);

            MS.Model model = read.GetModel("M1");
            Assert.Equal("C1", model.GetClassificationId("4712SI"));
            Assert.True(model.IsSameClassification("4711", "4712SI"));
            Assert.False(model.IsSameClassification("4711", "0815"));
            // An unknown sample ID yields false here, while GetClassificationId below throws for
            // one.
            Assert.False(model.IsSameClassification("4711", "unknown"));
            // Calibration IDs come from both the Calibration-only sample 4711 and the
            // combined-flag sample 0815. Validation-only 4712SI is absent. The descending sort
            // makes the comparison independent of set order.
            Assert.Equal(new[] { "4711", "0815" }, model.CalibrationSampleIds.OrderByDescending(s => s));
            Assert.Equal("Name of S2", model.GetSampleNameInfo("0815"));
            Assert.Equal("K1", read.GetModelClassId("Sugars"));
            Assert.Equal("Sugar model", read.GetModelClass("K1").Parent.GetModel("M1").Name);
            Assert.Throws<KeyNotFoundException>(() => model.GetClassificationId("9999"));

            // an unchanged structure is not rewritten; a changed one is
            System.Threading.Thread.Sleep(20);
            MS.Structure.Update(read, path);
            Assert.Equal(written, File.GetLastWriteTimeUtc(path));
            read.GetModel("M1").Name = "Renamed";
            MS.Structure.Update(read, path);
            Assert.Equal("Renamed", MS.Structure.Read(path).GetModel("M1").Name);

            // a model class file; its primary model is the one classifier among its models
            MS.ModelClass model_class = read.GetModelClass("K1");
            // Added before writing, so the model-class file round-trip also has to carry submodel
            // assignments.
            model_class.SubmodelAssignments.Add(new MS.SubmodelAssignment("K1", "M1"));
            string class_path = Path.Combine(dir, "model-class.xml");
            MS.ModelClass.Write(model_class, class_path);
            MS.ModelClass class_copy = MS.ModelClass.Read(class_path);
            Assert.Equal(model_class, class_copy);
            Assert.Equal(new[] { "M1" }, class_copy.ModelIds);
            // At this point no model is marked as a classifier, so PrimaryModel throws. The model
            // changed next is taken from the same read structure as model_class, which is why
            // setting its usage changes the result.
            Assert.Throws<Exception>(() => model_class.PrimaryModel);
            model.ModelUsage = MS.ModelUsageType.Classifier;
            Assert.Equal("M1", model_class.PrimaryModel.Id);

            // the ID lists a model structure hands to the trainer
            model.ExcludedCalibrationSpectrumIds = new HashSet<string> { "4711_1_2", "0815_1_1" };
            // The whitelist holds the calibration sample IDs in ascending order: 0815, then 4711.
            Assert.Equal(new[] { "0815", "4711" }, ParameterFiles.GetWhitelist(model));
            // The excluded spectrum IDs come back sorted, unchanged by the set's enumeration
            // order.
            Assert.Equal(new[] { "0815_1_1", "4711_1_2" }, ParameterFiles.GetBlacklistA(model));
        }

        [Fact]
        public void PermissibleMisclassifications_Rules()
        {
            string path = Path.Combine(dir, "pm.txt");
            // Lines have the form ClassificationId:SubstanceIds, with comma-separated substances
            // and trailing "#" comments. Blank lines and comment lines are skipped. A line without
            // ':' is recorded as critical, not parsed.
            File.WriteAllText(path,
                "# ClassificationId:SubstanceId\n" +
                "C1: S2, S3 # look alike\n" +
                "\n" +
                "C1:S2\n" +          // redundant
                "C2 S1\n" +          // no ':' -> critical
                "C3:C3\n" +          // self reference
                "C2:S1\n");

            PermissibleMisclassifications pm = PermissibleMisclassifications.Read(path);
            Assert.True(pm.IsPermissibleMisclassification("C1", "S2"));
            Assert.True(pm.IsPermissibleMisclassification("C1", "S3"));
            Assert.True(pm.IsPermissibleMisclassification("C2", "S1"));
            // Pairs are directed: C1:S2 does not permit S2 as a classification matching C1.
            Assert.False(pm.IsPermissibleMisclassification("S2", "C1"));   // directed
            // A self-referencing line grants nothing.
            Assert.False(pm.IsPermissibleMisclassification("C3", "C3"));
            Assert.Single(pm.Criticals);
            Assert.Equal(2, pm.Redundancies.Count);

            string copy = Path.Combine(dir, "pm2.txt");
            // Only the accepted pairs are written, so the reread file reports no critical lines
            // and no redundancies.
            PermissibleMisclassifications.Write(pm, copy);
            PermissibleMisclassifications reread = PermissibleMisclassifications.Read(copy);
            Assert.True(reread.IsPermissibleMisclassification("C1", "S3"));
            Assert.Empty(reread.Criticals);
            Assert.Empty(reread.Redundancies);

            var other = new PermissibleMisclassifications();
            Assert.True(other.IsEmpty);
            // Add takes one rule line plus a comment, and Concat then merges in every pair of pm.
            // Afterwards other permits both its own pair and pm's.
            other.Add("C4:S9", "# added");
            other.Concat(pm);
            Assert.True(other.IsPermissibleMisclassification("C4", "S9"));
            Assert.True(other.IsPermissibleMisclassification("C2", "S1"));

            // a match of sample 4711 (classification C1) for a spectrum of sample 0815 (substance S2) is permissible
            var redmine = new RedmineApi("http://redmine.test/" + Guid.NewGuid().ToString("N"), "key");
            string ss_path = Path.Combine(dir, "ss.xml");
            Structure.Write(SubstanceStructure(redmine), ss_path);
            Structure substances = Structure.Read(ss_path);
            MS.Model model = ModelStructure(substances.Guid).GetModel("M1");
            // Sample 4711 is in classification C1 of model M1, and sample 0815 belongs to
            // substance S2 in the substance structure. Since C1:S2 is listed, the match is
            // permissible.
            Assert.True(pm.IsPermissibleMisclassification("4711", "0815", substances, model));
            // 4712SI belongs to substance S1, and C1:S1 is not listed, so this match is not
            // permissible.
            Assert.False(pm.IsPermissibleMisclassification("4711", "4712SI", substances, model));
        }

        [Fact]
        public void GGobi_ExportsScoresWithSubstanceNames()
        {
            var redmine = new RedmineApi("http://redmine.test/" + Guid.NewGuid().ToString("N"), "key");
            string ss_path = Path.Combine(dir, "ss.xml");
            Structure.Write(SubstanceStructure(redmine), ss_path);
            Structure substances = Structure.Read(ss_path);
            MS.Structure model_structure = ModelStructure(substances.Guid);

            // Renames the identities A and B in the PCA model text to the sample IDs 4711 and
            // 0815, so they can be looked up in both structures.
            var pca = PcaTests.ReadModel(PcaTests.ModelText().Replace("\nA,", "\n4711,").Replace("\nB,", "\n0815,"));

            // identities that are samples of the model are named after their substance
            string path = Path.Combine(dir, "scores.xml");
            // With only a model structure, labels use the sample name info set on each substance
            // ("Name of S1").
            GGobi.Write(pca, model_structure, null, path);
            string xml = File.ReadAllText(path);
            Assert.Contains("<ggobidata count=\"1\">", xml);
            Assert.Contains("<records count=\"18\"", xml);
            Assert.Contains("<string>4711 (A)</string> <string>Name of S1 (A)</string>", xml);
            // The count attribute must match the number of record elements actually written.
            Assert.Equal(18, System.Text.RegularExpressions.Regex.Matches(xml, "<record label").Count);

            // samples of the substance structure are coloured by substance name, with the latin name as glyph
            GGobi.Write(pca, null, substances, path);
            xml = File.ReadAllText(path);
            Assert.Contains("<record label=\"0815\" color=\"Glucose\" glyph=\"Lactosum\">", xml);
            // C is not a sample ID of the substance structure, so its record carries no
            // substance-derived colour or glyph.
            Assert.Contains("<record label=\"C\" color=\"7\" glyph=\"fc 2\">", xml);

            // a whitelist restricts the export to the listed identities
            GGobi.Write(pca, null, substances, new List<string> { "C" }, path);
            // Restricting the export to identity C leaves 6 of the 18 records.
            Assert.Contains("<records count=\"6\"", File.ReadAllText(path));
            // A whitelist naming an identity that the PCA model does not contain makes Write throw
            // rather than export nothing.
            Assert.ThrowsAny<Exception>(() => GGobi.Write(pca, null, substances, new List<string> { "X" }, path));
        }
    }
}

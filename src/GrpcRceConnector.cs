/*
 * Serves the requests of the generated GrpcRceConnector base by unpacking each request message and
 * calling the method of the same name on one shared RceConnector. Every handler runs synchronously
 * and returns an already completed task, so a call holds its server thread until the Revit work
 * ends. Most replies are a plain true once the call has returned. Exceptions thrown by
 * RceConnector are left to the gRPC runtime, which turns them into an error status.
 */
using ATFRevitGrpcInterface;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using GrpcConnectors.Generated;

namespace ATFRevitRCEHost
{
    /// <summary>
    /// This class implements the Protobuf generated gRpc service class
    /// that handles the Requests.
    /// It effectively redelegates by calling the RceConnector equivalent methods that actually perform the requests.
    /// </summary>
    public sealed class GrpcRceConnector : GrpcConnectors.Generated.GrpcRceConnector.GrpcRceConnectorBase
    {
        /// <summary>
        /// Static because the framework creates service instances itself; GrpcHost sets it before
        /// the host is built. While it is null, every handler except Ping and GetHostVersion throws
        /// a NullReferenceException.
        /// </summary>
        public static RceConnector? m_rceConnector;

        /// <summary>
        /// Reply for handlers whose connector method has no result to return. True only means the
        /// call finished without throwing.
        /// </summary>
        private static Task<BoolReply> SuccessResult()
        {
            return Task.FromResult(new BoolReply { Value = true });
        }

        public override Task<HostBrokerReply> Ping(VoidArg request, ServerCallContext context)
        {
            // The output and error text that RceHostToBroker hands back is returned to the caller,
            // one entry each in StrOut and StrErr.
            RceHostToBroker.RetrieveMessages(out var strOut, out var strErr);
            var result = new HostBrokerReply();
            result.StrOut.Add(strOut);
            result.StrErr.Add(strErr);
            return Task.FromResult(result);
        }

        public override Task<BoolReply> SetBrokerProcessId(IntArg request, ServerCallContext context)
        {
            // The reply is the usual true; the id is used only by the connector.
            m_rceConnector.SetBrokerProcessId(request.Value);
            return SuccessResult();
        }

        public override Task<StringReply> GetHostVersion(VoidArg request, ServerCallContext context)
        {
            // GetHostVersion is static, so this handler answers even before the shared connector
            // is set.
            return Task.FromResult(new StringReply { Value = RceConnector.GetHostVersion() });
        }

        public override Task<BoolReply> GetRevitVersions(StringArg request, ServerCallContext context)
        {
            // The reply does not carry any versions. It only reports that the lookup returned.
            var userSoftwareDirectory = request.Value;
            m_rceConnector.GetRevitVersions(userSoftwareDirectory);
            return SuccessResult();
        }

        public override Task<ProgressStyleInOut> SetProgress(ProgressStyleInOut request, ServerCallContext context)
        {
            var progressStyle = request.Value;
            // Returns the style in force before the change, so the caller can restore it later.
            var oldProgressStyle = m_rceConnector.SetProgress(progressStyle);
            return Task.FromResult(new ProgressStyleInOut { Value = oldProgressStyle });
        }

        public override Task<BoolReply> OpenRevitFile(StringArg request, ServerCallContext context)
        {
            var documentToOpen = request.Value;
            m_rceConnector.OpenRevitFile(documentToOpen);
            return SuccessResult();
        }

        public override Task<BoolReply> Create3DView(StringStringArg request, ServerCallContext context)
        {
            // Request fields map by position to the connector's parameters. A client must
            // therefore fill Value1, Value2 and so on in the order read here.
            var viewName = request.Value1;
            var viewFamilyTypeName = request.Value2;
            m_rceConnector.Create3DView(viewName, viewFamilyTypeName);
            return SuccessResult();
        }

        public override Task<BoolReply> SaveRevitFile(StringStringArg request, ServerCallContext context)
        {
            var documentToSave = request.Value1;
            var outputFile = request.Value2;
            m_rceConnector.SaveRevitFile(documentToSave, outputFile);
            return SuccessResult();
        }

        public override Task<BoolReply> Available3DViews(StringStringArg request, ServerCallContext context)
        {
            var documentToQuery = request.Value1;
            var outputFile = request.Value2;
            m_rceConnector.Available3DViews(documentToQuery, outputFile);
            return SuccessResult();
        }

        public override Task<BoolReply> SetExcludedCategories(StringStringStringArg request, ServerCallContext context)
        {
            var sourceFile = request.Value1;
            var categoriesFilename = request.Value2;
            // Both file names are passed on as given; this handler does not open them.
            var parametersFilename = request.Value3;
            m_rceConnector.SetExcludedCategories(sourceFile, categoriesFilename, parametersFilename);
            return SuccessResult();
        }

        public override Task<BoolReply> CreateImage(StringStringStringArg request, ServerCallContext context)
        {
            var revitFilename = request.Value1;
            var viewName = request.Value2;
            var imageFilename = request.Value3;
            m_rceConnector.CreateImage(revitFilename, viewName, imageFilename);
            return SuccessResult();
        }

        public override Task<BoolReply> Translate(FourStringArg request, ServerCallContext context)
        {
            var sourceFile = request.Value1;
            var atfzFile = request.Value2;
            var optionsFileName = request.Value3;
            var logFile = request.Value4;
            m_rceConnector.Translate(sourceFile, atfzFile, optionsFileName, logFile);
            return SuccessResult();
        }

        public override Task<BoolReply> IncrementalTranslate(SixStringArg request, ServerCallContext context)
        {
            var sourceFile = request.Value1;
            var originalAtfzIn = request.Value2;
            var modifiedMarkup = request.Value3;
            var originalAtfzOut = request.Value4;
            var modifiedAtfzOut = request.Value5;
            var optionsFileName = request.Value6;
            // The only handler whose reply carries the connector's boolean. A false result reaches
            // the client as a false reply, not as an error.
            var result = m_rceConnector.IncrementalTranslate(sourceFile, originalAtfzIn, modifiedMarkup, originalAtfzOut, modifiedAtfzOut, optionsFileName);
            return Task.FromResult(new BoolReply { Value = result });
        }

        public override Task<BoolReply> CloseRevitFile(StringArg request, ServerCallContext context)
        {
            var revitDocument = request.Value;
            m_rceConnector.CloseRevitFile(revitDocument);
            return SuccessResult();
        }

        public override Task<BoolReply> CreateRvtFile(CreateRvtFileArg request, ServerCallContext context)
        {
            var rvtFileName = request.RevitFileName;
            var atfzFileName = request.AtfzFileName;
            var templateFileName = request.TemplateFileName;
            var useMetricUnits = request.UseMetricUnits;
            var directShapeCreationModeType = request.DirectShapeCreationMode;
            // A missing or malformed MarkerGuid is not an error. TryParse leaves markerGuid as
            // Guid.Empty, so "" and "abc" both pass Guid.Empty on.
            Guid.TryParse(request.MarkerGuid, out var markerGuid);
            // The template path, unit flag and creation mode go through unchanged; only the marker
            // is converted here.
            m_rceConnector.CreateRvtFile(rvtFileName, atfzFileName, templateFileName, useMetricUnits, directShapeCreationModeType, markerGuid);
            return SuccessResult();
        }

        public override Task<BoolReply> UpdateRvtFile(UpdateRvtFileArg request, ServerCallContext context)
        {
            var rvtFileName = request.RevitFileName;
            var atfzFileName = request.AtfzFileName;
            var directShapeCreationModeType = request.DirectShapeCreationMode;
            // Same parsing rule as CreateRvtFile: an unparsable MarkerGuid becomes Guid.Empty.
            Guid.TryParse(request.MarkerGuid, out var markerGuid);
            m_rceConnector.UpdateRvtFile(rvtFileName, atfzFileName, directShapeCreationModeType, markerGuid);
            return SuccessResult();
        }

        public override Task<BoolReply> CreateRfaFile(CreateRfaFileArg request, ServerCallContext context)
        {
            var rfaFileName = request.OutputFileName;
            var cadFileName = request.CadFileName;
            var optionsFileName = request.OptionsFileName;
            var metricUnits = request.MetricUnits;
            m_rceConnector.CreateRfaFile(rfaFileName, cadFileName, optionsFileName, metricUnits);
            return SuccessResult();
        }

        public override Task<BoolReply> ExtractTranslationInfo(StringStringBoolArg request, ServerCallContext context)
        {
            var sourceFile = request.Value1;
            var parameters = request.Value2;
            var extractProducts = request.Value3;
            m_rceConnector.ExtractTranslationInfo(sourceFile, parameters, extractProducts);
            return SuccessResult();
        }

        public override Task<BoolReply> Shutdown(VoidArg request, ServerCallContext context)
        {
            // The true reply is built only after Shutdown returns.
            m_rceConnector.Shutdown();
            return SuccessResult();
        }

        public override Task<BoolReply> CaptureInfo(StringStringArg request, ServerCallContext context)
        {
            var rvtFile = request.Value1;
            var infoFile = request.Value2;
            m_rceConnector.CaptureInfo(rvtFile, infoFile);
            return SuccessResult();
        }

        public override Task<BoolReply> CaptureViewInfo(StringStringStringArg request, ServerCallContext context)
        {
            var revitFile = request.Value1;
            var viewFilter = request.Value2;
            var viewInfoFile = request.Value3;
            // The view filter is passed on as text; any matching rules belong to the connector.
            m_rceConnector.CaptureViewInfo(revitFile, viewFilter, viewInfoFile);
            return SuccessResult();
        }

        public override Task<BoolReply> CaptureProjectFileInfo(StringStringArg request, ServerCallContext context)
        {
            var revitFile = request.Value1;
            var projectFileInfoFile = request.Value2;
            m_rceConnector.CaptureProjectFileInfo(revitFile, projectFileInfoFile);
            return SuccessResult();
        }

        public override Task<BoolReply> GetCoordinates(StringStringArg request, ServerCallContext context)
        {
            var projectCoordFile = request.Value1;
            var projectPropertyFile = request.Value2;
            m_rceConnector.GetCoordinates(projectCoordFile, projectPropertyFile);
            return SuccessResult();
        }

        public override Task<BoolReply> GetParameters(StringStringArg request, ServerCallContext context)
        {
            var paramXmlFile = request.Value1;
            // Here Value1 is the XML file and Value2 the Revit file, the reverse of CaptureInfo
            // and CaptureProjectFileInfo.
            var revitFile = request.Value2;
            m_rceConnector.GetParameters(paramXmlFile, revitFile);
            return SuccessResult();
        }

        public override Task<BoolReply> CreateIfcFile(StringStringStringArg request, ServerCallContext context)
        {
            var inputAtfzFile = request.Value1;
            var outputIfcFile = request.Value2;
            var optionsFileName = request.Value3;
            m_rceConnector.CreateIfcFile(inputAtfzFile, outputIfcFile, optionsFileName);
            return SuccessResult();
        }

        /// <summary>
        /// Not an RPC. GrpcHost calls it to pass the hidden form to the shared connector.
        /// </summary>
        internal void AttachForm(Form1 form)
        {
            m_rceConnector.AttachForm(form);
        }
    }
}

namespace EvdeFen.Sql {
    public enum DbOptions {
        ADOOpsFullColumnNameForJoins, AllowListExtraColumns, AllowMultipleSchemas, AllowUpdateWithoutKey,
        BatchOperationMode, CacheKeyProperties, CatalogProperty, DateTimeFormats, Dialect, EnforcePrimaryKeys,
        ExpandAsteriskColumn, FlexibleSchema, HasDynamicProperty, HasEmbeddedOAuthToken, IdentifierCloseQuote,
        IdentifierOpenQuote, IsBulkModeSupport, IsJoinSupport, MaxPrimaryKeyColumnSize, NormalizationOptions,
        NumericFunctions, ParseSql, PreferredDateFormats, PseudoColumns, ReplicationGetDeletedBuffer,
        ReplicationMinFunction, ReplicationSkipGetDeleted, ReplicationSupportDeleted, ReplicationTimeCheckColumn,
        ReportsGMTTime, ResultsIncludeSchema, SQLDialectCustomCompareOp, SchemaProperty, ServerSideFunctions,
        SortProcedures, SortTables, SourceResolvesAliases, SourceResolvesFunctions, StringFunctions, SupportDDL,
        SupportNoTableQuery, SupportSQLSelectInto, SupportSchemaOnlyQuery, SupportTransaction,
        SupportsAccessMultipleIdSelect, SupportsMultipleCatalogs, SupportsMultipleSchemas, TableNameDelimiter,
        TimeDateFunctions, UndocumentedProperties, UseConnectionPooling, UseInternalName, UseMappedInput, UseOAuth,
        UseOAuthForSchemaQuery, XAuthProperties
    }
}

-- The stored procedures the repositories EXEC, in T-SQL; batches are separated by GO lines.

CREATE PROCEDURE [dbo].[GetNodeById]
    @ApplicationId UNIQUEIDENTIFIER,
    @NodeId UNIQUEIDENTIFIER
AS
BEGIN
    -- Three result sets, in the order BuildNodeEntities reads them: the node, its metadata, its access items.
    SELECT * FROM [NodeEntities]
    WHERE [Id] = @NodeId AND [ApplicationId] = @ApplicationId AND [IsDeleted] = 0;

    SELECT * FROM [MetadataEntities]
    WHERE [NodeId] = @NodeId AND [ApplicationId] = @ApplicationId;

    SELECT * FROM [ACLItemEntities]
    WHERE [NodeId] = @NodeId AND [ApplicationId] = @ApplicationId;
END
GO

CREATE PROCEDURE [dbo].[GetNodeByCode]
    @ApplicationId UNIQUEIDENTIFIER,
    @Code NVARCHAR(450)
AS
BEGIN
    SELECT TOP (1) * FROM [NodeEntities]
    WHERE [Code] = @Code AND [ApplicationId] = @ApplicationId AND [IsDeleted] = 0;

    SELECT * FROM [MetadataEntities]
    WHERE [ApplicationId] = @ApplicationId AND [NodeId] IN (
        SELECT [Id] FROM [NodeEntities] WHERE [Code] = @Code AND [ApplicationId] = @ApplicationId AND [IsDeleted] = 0);

    SELECT * FROM [ACLItemEntities]
    WHERE [ApplicationId] = @ApplicationId AND [NodeId] IN (
        SELECT [Id] FROM [NodeEntities] WHERE [Code] = @Code AND [ApplicationId] = @ApplicationId AND [IsDeleted] = 0);
END
GO

CREATE PROCEDURE [dbo].[Node_RebuildCompletePath]
    @ApplicationId UNIQUEIDENTIFIER,
    @NodeId UNIQUEIDENTIFIER,
    @ActorId UNIQUEIDENTIFIER
AS
BEGIN
    -- The complete path, name and code of each descendant follow from those of the node, level by level.
    WITH [Tree] ([Id], [CompletePath], [CompleteName], [CompleteCode]) AS (
        SELECT [Id], CAST([CompletePath] AS NVARCHAR(4000)), CAST([CompleteName] AS NVARCHAR(4000)), CAST([CompleteCode] AS NVARCHAR(4000))
        FROM [NodeEntities]
        WHERE [Id] = @NodeId AND [ApplicationId] = @ApplicationId
        UNION ALL
        SELECT c.[Id],
            CAST(t.[CompletePath] + '/' + LOWER(CAST(c.[Id] AS NVARCHAR(36))) AS NVARCHAR(4000)),
            CAST(t.[CompleteName] + '/' + c.[Name] AS NVARCHAR(4000)),
            CAST(t.[CompleteCode] + '/' + c.[Code] AS NVARCHAR(4000))
        FROM [NodeEntities] c INNER JOIN [Tree] t ON c.[ParentId] = t.[Id]
        WHERE c.[ApplicationId] = @ApplicationId AND c.[IsDeleted] = 0
    )
    UPDATE [NodeEntities]
    SET [CompletePath] = (SELECT t.[CompletePath] FROM [Tree] t WHERE t.[Id] = [NodeEntities].[Id]),
        [CompleteName] = (SELECT t.[CompleteName] FROM [Tree] t WHERE t.[Id] = [NodeEntities].[Id]),
        [CompleteCode] = (SELECT t.[CompleteCode] FROM [Tree] t WHERE t.[Id] = [NodeEntities].[Id]),
        [LastModifiedByUserId] = @ActorId,
        [LastModifiedOnDate] = GETUTCDATE()
    WHERE [ApplicationId] = @ApplicationId AND [Id] <> @NodeId AND [Id] IN (SELECT [Id] FROM [Tree]);

    -- The rewritten rows, so the caller can drop their cache entries.
    SELECT [Id], [ApplicationId] FROM [NodeEntities]
    WHERE [ApplicationId] = @ApplicationId AND [IsDeleted] = 0
        AND [CompletePath] LIKE (SELECT [CompletePath] FROM [NodeEntities] WHERE [Id] = @NodeId) + '/%';
END

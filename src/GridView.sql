CREATE TABLE GridView (
    GridViewId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ActiveFlag bit NOT NULL,
    GridKey nvarchar(255) NOT NULL,
    GridViewName nvarchar(255) NOT NULL,
    GridViewType nvarchar(50) NOT NULL,
    Layout nvarchar(max) NOT NULL,
    Version int NOT NULL,
    LinkedViewId int NOT NULL,
    MetaDataId int NOT NULL,
    DisplayOrder int NOT NULL,
    StaffID int NULL,
    TableName nvarchar(255) NULL,
    Module nvarchar(255) NULL,
    RenderType nvarchar(50) NULL
);

CREATE TABLE UIField (
    UIFieldId int NOT NULL PRIMARY KEY,
    UIFieldName nvarchar(255) NOT NULL
);

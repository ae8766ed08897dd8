-- The tenant list: one row an organisation, picked by the request's host name (Domain).
CREATE TABLE Tenant (
    id int NOT NULL PRIMARY KEY,
    Organization nvarchar(200) NOT NULL,
    Domain nvarchar(200) NOT NULL,
    ConnectionString nvarchar(1000) NOT NULL,
    IsProvider bit NOT NULL
);

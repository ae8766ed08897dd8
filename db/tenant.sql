-- A tenant's own database: its settings and its Azure AD tenants.
CREATE TABLE tProperty (
    sProperty nvarchar(200) NOT NULL PRIMARY KEY,
    sPropertyValue nvarchar(1000) NULL,
    bPropertyValue bit NULL
);

CREATE TABLE AzureAdTenant (
    id int NOT NULL PRIMARY KEY,
    AzureTenantId nvarchar(100) NOT NULL
);

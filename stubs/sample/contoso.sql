-- Sample data for local runs: Contoso takes agent updates.
INSERT INTO tProperty (sProperty, sPropertyValue, bPropertyValue) VALUES
    (N'RestApi.Url', N'https://api.contoso.example/', NULL),
    (N'AMAgent.AutoUpdate', NULL, 1);
INSERT INTO AzureAdTenant (id, AzureTenantId) VALUES (1, N'7d3c6a52-1f0e-4b8a-9c2d-5e4f3a2b1c0d');

-- Seed data for the stand-in ERP database: orders (OperType 12) and sales (OperType 2).
USE erp;

INSERT INTO Registration (ID, Company, Bulstat) VALUES (1, 'Тестова Търговия ЕООД', '203040506');

INSERT INTO Partners (ID, Code, Company, Bulstat, TaxNo, eMail, City, Address, Discount) VALUES
  (1, '1', 'Служебен партньор', '', '', '', '', '', 0),
  (2, 'P002', 'Доставчик Алфа ООД', '112233445', 'BG112233445', 'orders@alfa.test', 'София', 'ул. Първа 1', 5),
  (3, 'P003', 'Клиент Бета ЕООД', '998877665', 'BG998877665', 'office@beta.test', 'Пловдив', 'бул. Втори 2', 0),
  (4, 'P004', 'МЕТРО БЪЛГАРИЯ ЕООД', '121644736', 'BG121644736', '', 'София', '', 0),
  (5, 'P005', 'Гама Трейд ООД', '556677889', 'BG556677889', '', 'Варна', '', 2),
  (6, 'P006', 'Гама Трейд ООД (склад)', '556677889', 'BG556677889', '', 'Варна', '', 3);

INSERT INTO Objects (ID, Code, Name) VALUES (1, '1', 'Централен склад'), (2, '2', 'Магазин Център');

INSERT INTO Users (ID, Code, Name, Deleted) VALUES (1, 1, 'Администратор', 0), (2, 7, 'Иван Петров', 0), (3, 9, 'Стар оператор', 1);

INSERT INTO GoodsGroups (ID, Name) VALUES (1, 'Общи');

INSERT INTO Goods (ID, GroupID, Code, Name, BarCode1, BarCode2, Catalog1, Catalog2, Catalog3, Measure1, Ratio, PriceOut1, VATRate) VALUES
  (1, 1, '1', 'Служебна стока', '', '', '', '', '', 'бр.', 1, 0, 0.2),
  (2, 1, 'G002', 'Минерална вода 1.5 л', '3800123456789', '', 'MV15', '', '', 'бр.', 1, 1.20, 0.2),
  (3, 1, 'G003', 'Кафе на зърна 1 кг', '4006381333931', '', 'KZ1', '', '', 'бр.', 1, 24.90, 0.2),
  (4, 1, 'G004', 'Захар 1 кг', '3800000000017', '3800000000024', 'ZH1', '', '', 'кг', 1, 2.10, 0.2);

INSERT INTO Lots (ID, SerialNo, EndDate, ProductionDate) VALUES (1, '', NULL, NULL), (2, 'SN-77', '2027-06-30', '2026-06-30');

INSERT INTO Operations (OperType, Acct, Date, PartnerID, ObjectID, OperatorID, GoodID, Qtty, PriceIn, PriceOut, Discount, LotID, Lot, Note) VALUES
  (12, 1001, '2026-12-01 10:15:00', 2, 1, 2, 2, 24, 0.80, 1.20, 0, 1, '', 'Заявка за седмицата'),
  (12, 1001, '2026-12-01 10:15:00', 2, 1, 2, 3, 2, 18.00, 24.90, 10, 2, 'L-2026', 'Заявка за седмицата'),
  (12, 1002, '2026-12-02 09:00:00', 5, 2, 2, 4, 10, 1.50, 2.10, 0, 1, '', ''),
  (2, 2001, '2026-12-03 14:30:00', 3, 2, 2, 2, 6, 0.80, 1.20, 0, 1, '', 'Продажба на клиент'),
  (2, 2001, '2026-12-03 14:30:00', 3, 2, 2, 4, 3, 1.50, 2.10, 5, 1, '', 'Продажба на клиент');

INSERT INTO PartnerBridges (SellerName, SellerBulstat, SellerTenantKey, SellerLocalPartnerId, PendingDeliveries) VALUES
  ('Доставчик Алфа ООД', '112233445', 'tenant-alfa', 2, 2),
  ('Гама Трейд ООД', '556677889', 'tenant-gama', 5, 0);

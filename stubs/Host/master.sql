-- Sample master data for the host and the tests, in the game's master-data style; the host
-- builds assets/master.db from it.
CREATE TABLE unit_data (unit_id INTEGER, unit_name TEXT);
INSERT INTO unit_data VALUES (100101, 'Hiyori'), (100201, 'Yui'), (100301, 'Rei'), (100401, 'Misogi'), (100501, 'Matsuri'), (170101, 'Pecorine');
CREATE TABLE enemy_parameter (enemy_id INTEGER, name TEXT);
INSERT INTO enemy_parameter VALUES (401010401, 'Wyvern'), (401010402, 'Wyvern Minion');
CREATE TABLE skill_data (skill_id INTEGER, name TEXT);
INSERT INTO skill_data VALUES (1, 'Attack'), (1001001, 'Sunny Punch'), (1001002, 'Sunny Kick'), (1002001, 'Heal Ribbon'),
  (1002002, 'Ribbon Guard'), (1003001, 'Rose Blade'), (1003002, 'Fleeting Blade'), (1004001, 'Prank Trap'),
  (1004002, 'Prank Bomb'), (1005001, 'Tiger Dash'), (1005002, 'Tiger Roar'), (4010101, 'Wyvern Breath'), (4010102, 'Tail Swing');
CREATE TABLE experience_team (team_level INTEGER);
INSERT INTO experience_team VALUES (1), (2), (3), (100), (200), (250);
CREATE TABLE unit_promotion (unit_id INTEGER, promotion_level INTEGER);
INSERT INTO unit_promotion VALUES (100101, 1), (100101, 2), (100101, 25), (100201, 1), (100201, 24);
CREATE TABLE unique_equipment_enhance_data (rank INTEGER, enhance_level INTEGER);
INSERT INTO unique_equipment_enhance_data VALUES (1, 30), (5, 230), (6, 260), (6, 300);
CREATE TABLE unique_equipment_rankup (unique_equip_rank INTEGER);
INSERT INTO unique_equipment_rankup VALUES (1), (4), (5);
CREATE TABLE unit_rarity (unit_id INTEGER, rarity INTEGER);
INSERT INTO unit_rarity VALUES (100101, 5), (100101, 6), (100201, 5), (100201, 6), (100301, 5), (100401, 5), (100501, 5);
CREATE TABLE unit_unique_equipment (unit_id INTEGER, equip_slot INTEGER);
INSERT INTO unit_unique_equipment VALUES (100101, 1), (100101, 2), (100201, 1), (100301, 1);
CREATE TABLE experience_talent_level (talent_level INTEGER, total_point INTEGER);
INSERT INTO experience_talent_level VALUES (1, 0), (2, 100), (3, 250), (4, 450), (5, 700);
CREATE TABLE talent_skill_node (node_id INTEGER, page_num INTEGER, pre_node_1 INTEGER, pre_node_2 INTEGER, pre_node_3 INTEGER,
  enhance_level_id_1 INTEGER, enhance_level_id_2 INTEGER, enhance_level_id_3 INTEGER, enhance_level_id_4 INTEGER, enhance_level_id_5 INTEGER);
INSERT INTO talent_skill_node VALUES
  (1001, 1, 0, 0, 0, 11, 12, 13, 0, 0),
  (1002, 1, 1001, 0, 0, 21, 22, 0, 0, 0),
  (1003, 1, 1001, 0, 0, 31, 32, 33, 34, 0),
  (2001, 2, 1002, 1003, 0, 41, 42, 43, 44, 45),
  (2002, 2, 2001, 0, 0, 51, 52, 0, 0, 0),
  (2003, 2, 0, 0, 0, 61, 0, 0, 0, 0);
CREATE TABLE team_skill_node (node_id INTEGER);
INSERT INTO team_skill_node VALUES (501), (502), (503);

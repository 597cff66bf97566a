create table DD_REPORT (
	ProgramID nvarchar(200) not null,
	ObjectID nvarchar(200) not null,
	GridID nvarchar(50) not null,
	DD_KO nvarchar(1000) null,
	DD_KO_FULL_NM nvarchar(1000) null,
	DD_EN nvarchar(1000) null,
	DD_EN_FULL_NM nvarchar(1000) null,
	DD_CN nvarchar(1000) null,
	DD_CN_FULL_NM nvarchar(1000) null,
	DD_JP nvarchar(1000) null,
	DD_JP_FULL_NM nvarchar(1000) null,
	DD_VN nvarchar(1000) null,
	DD_VN_FULL_NM nvarchar(1000) null,
	Type char(1) null,
	ControlType nvarchar(200) null,
	INSERT_DT datetime null,
	UPDATE_DT datetime null,
	primary key (ProgramID, ObjectID, GridID)
);

create table DD_REPORT_SITE (
	ProgramID nvarchar(200) not null,
	ObjectID nvarchar(200) not null,
	GridID nvarchar(50) not null,
	DD_KO nvarchar(1000) null,
	DD_EN nvarchar(1000) null,
	DD_CN nvarchar(1000) null,
	DD_JP nvarchar(1000) null,
	DD_VN nvarchar(1000) null,
	primary key (ProgramID, ObjectID, GridID)
);
